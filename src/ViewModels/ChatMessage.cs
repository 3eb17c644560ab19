/*
 * Turns one message from the messaging SDK's JSON into a bindable chat bubble and keeps its state
 * in step with the bubble template. FromJson reads the common header and switches on contentType.
 * Custom messages, and decrypted secret envelopes, go through ApplyPayload, which maps their type
 * string onto Kind and the media fields. Kind-backed properties and other Set-backed fields change
 * through Set, which raises a change for every property at once, so the many derived visibility
 * and text getters re-evaluate together. React keeps the per-emoji user lists that ReactionChip
 * renders, and RetryPayload holds what a failed send needs to go out again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using RenteZo.Data;
using RenteZo.Im;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.ViewModels;

/// <summary>
/// One bubble of ChatPage, built from the SDK's message JSON. Kind comes from contentType and, for
/// custom messages (110), from the payload's rentezoType. Brushes and images are made only when
/// their getters are read, so the item itself runs without WinRT.
/// </summary>
public sealed partial class ChatMessage : ObservableObject
{
    /// <summary>
    /// Content types 111 and 2101 have no constant here; FromJson treats both as revoked messages.
    /// </summary>
    public const int CtText = 101, CtImage = 102, CtVoice = 103, CtVideo = 104, CtFile = 105,
        CtAtText = 106, CtCard = 108, CtCustom = 110, CtQuote = 114;

    /// <summary>Kinds that change another bubble or the chat and never show as a bubble.</summary>
    public static readonly HashSet<string> HiddenKinds = ["edit", "reaction", "signal"];
    /// <summary>
    /// A call signal in this set yields a visible "call" bubble; any other signal value becomes
    /// kind "signal", which HiddenKinds keeps out of the list.
    /// </summary>
    static readonly HashSet<string> CallEnds = ["hangup", "cancel", "timeout", "reject", "busy"];
    /// <summary>
    /// A match stops at whitespace, angle brackets or a double quote, so a link followed by a space
    /// or quote ends there.
    /// </summary>
    static readonly Regex UrlRe = new(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase);

    /// <summary>
    /// A new bubble is a sent text bubble until FromJson or ApplyPayload says otherwise.
    /// </summary>
    string _kind = "text", _text = "", _mediaUrl = "";
    bool _revoked, _edited, _selected, _selecting, _expiredBox;
    int _status = 2;

    public string ClientMsgId { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string SenderFace { get; set; } = "";
    public bool IsMine { get; set; }
    public long SendTime { get; set; }
    public long Seq { get; set; }
    public int ContentType { get; set; }
    public string? RawJson { get; set; }
    public bool InGroup { get; set; }

    /// <summary>
    /// Changing Kind, Text, MediaUrl, Status or the revoke, edit and expiry flags goes through Set,
    /// so it refreshes every derived getter; Text and MediaUrl also turn null into an empty string.
    /// </summary>
    public string Kind { get => _kind; set => Set(ref _kind, value); }
    public string Text { get => _text; set => Set(ref _text, value ?? ""); }
    public string MediaUrl { get => _mediaUrl; set => Set(ref _mediaUrl, value ?? ""); }
    /// <summary>1 sending, 2 sent, 3 failed: the SDK's message status.</summary>
    public int Status { get => _status; set => Set(ref _status, value); }
    public bool IsRevoked { get => _revoked; set => Set(ref _revoked, value); }
    public bool IsEdited { get => _edited; set => Set(ref _edited, value); }
    public bool ViewOnceExpiredBox { get => _expiredBox; set => Set(ref _expiredBox, value); }

    /// <summary>
    /// These two use SetProperty instead of Set, so only the property itself and SelectVis are
    /// raised, not a full refresh.
    /// </summary>
    public bool IsSelected { get => _selected; set { if (SetProperty(ref _selected, value)) OnPropertyChanged(nameof(SelectVis)); } }
    public bool Selecting { get => _selecting; set { if (SetProperty(ref _selecting, value)) OnPropertyChanged(nameof(SelectVis)); } }

    /// <summary>
    /// Plain properties raise nothing on change; the template sees a new value only when something
    /// later calls Refresh, for example a Set-backed property changing as in BurnViewOnceAsync.
    /// </summary>
    public bool IsRead { get; set; }
    public bool IsSecret { get; set; }
    public bool IsBurned { get; set; }
    public bool IsSystem => Kind == "system";
    public bool IsViewOnce => Kind == "viewonce";
    public bool IsSentByOther => !IsMine;
    public bool IsHidden => HiddenKinds.Contains(Kind);
    public bool IsFailed => Status == 3;

    public string Thumb { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Duration { get; set; }
    public string? QuotedId { get; set; }
    public string QuotePreview { get; set; } = "";
    public string CallType { get; set; } = "";
    public string CallSignal { get; set; } = "";
    public string PollId { get; set; } = "";
    public BridgeApi.Poll? Poll { get; set; }
    public string CardUserId { get; set; } = "";
    public string CardName { get; set; } = "";
    public string Effect { get; set; } = "";
    public long ExpireAt { get; set; }
    /// <summary>The clientMsgID an edit or reaction message points at.</summary>
    public string Target { get; set; } = "";
    public bool ReactionOn { get; set; } = true;
    /// <summary>A bot message's form (action {id, title, prompt, params}) for the composer's bot button.</summary>
    public JsonObject? BotForm { get; set; }
    /// <summary>The decrypted secret envelope (key, iv, fileName ... of secret media).</summary>
    public JsonObject? Envelope { get; set; }
    public List<BotButton> Buttons { get; set; } = [];
    /// <summary>Emoji -> users who reacted with it, in first-reaction order.</summary>
    public Dictionary<string, List<string>> ReactionUsers { get; } = [];
    public string MyUserId { get; set; } = "";
    public string LinkTitle { get; set; } = "";
    public string LinkDesc { get; set; } = "";
    /// <summary>
    /// Takes the first http or https run in the text; a revoked bubble always yields an empty
    /// string.
    /// </summary>
    public string LinkUrl => UrlRe.Match(IsRevoked ? "" : Text).Value;
    /// <summary>A translation or transcript shown under the message.</summary>
    public string Note { get; set; } = "";
    /// <summary>
    /// Null hides the upload progress; 0 already shows it.
    /// </summary>
    public int? Progress { get; set; }
    /// <summary>What the resend button of a failed bubble carries.</summary>
    public RetryPayload? Retry { get; set; }

    // Set by ChatViewModel.RecomputeDayLabels.
    public string DayLabel { get; set; } = "";
    public bool DayStart { get; set; }
    public bool RunStart { get; set; } = true;
    public bool RunEnd { get; set; } = true;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so repeated assignments do not
    /// cause a refresh.
    /// </summary>
    bool Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Refresh();
        return true;
    }

    /// <summary>Raises every property: most bound values derive from several fields.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Makes the base class's raise method callable from outside, for code that changes plain
    /// properties and needs to notify one of them.
    /// </summary>
    public new void OnPropertyChanged(string propertyName) => base.OnPropertyChanged(propertyName);

    /// <summary>Builds a bubble from the SDK's message JSON.</summary>
    public static ChatMessage FromJson(JsonObject o, string myUserId, bool inGroup)
    {
        // A missing sendID becomes an empty string, which matches myUserId only if that is empty
        // too.
        var send = (string?)o["sendID"] ?? "";
        var m = new ChatMessage
        {
            RawJson = o.ToJsonString(),
            ClientMsgId = (string?)o["clientMsgID"] ?? "",
            SenderId = send,
            SenderName = (string?)o["senderNickname"] ?? "",
            SenderFace = (string?)o["senderFaceUrl"] ?? "",
            IsMine = send == myUserId,
            MyUserId = myUserId,
            SendTime = (long?)o["sendTime"] ?? 0,
            Seq = (long?)o["seq"] ?? 0,
            _status = (int?)o["status"] ?? 2,
            IsRead = (bool?)o["isRead"] ?? false,
            ContentType = (int?)o["contentType"] ?? 0,
            InGroup = inGroup,
        };
        // Messages that lack sendTime, or carry 0, fall back to createTime.
        if (m.SendTime == 0) m.SendTime = (long?)o["createTime"] ?? 0;
        switch (m.ContentType)
        {
            // Text and @-text keep the default kind "text"; only their text is read.
            case CtText: m._text = (string?)o["textElem"]?["content"] ?? ""; break;
            case CtAtText: m._text = (string?)o["atTextElem"]?["text"] ?? ""; break;
            case CtQuote:
                m._kind = "quote";
                m._text = (string?)o["quoteElem"]?["text"] ?? "";
                // QuoteLine("", "Photo") gives just "Photo", while a named sender gives "name:
                // Photo".
                if (o["quoteElem"]?["quoteMessage"] is JsonObject q)
                {
                    m.QuotedId = (string?)q["clientMsgID"];
                    m.QuotePreview = QuoteLine((string?)q["senderNickname"] ?? "", Protocol.BriefOf(q));
                }
                break;
            case CtImage:
                m._kind = "image";
                m._mediaUrl = (string?)o["pictureElem"]?["sourcePicture"]?["url"] ?? "";
                // With no snapshot the full picture doubles as the thumbnail.
                m.Thumb = (string?)o["pictureElem"]?["snapshotPicture"]?["url"] ?? m._mediaUrl;
                break;
            case CtVoice:
                m._kind = "voice";
                m._mediaUrl = (string?)o["soundElem"]?["sourceUrl"] ?? "";
                // SDK durations are milliseconds, cut down to whole seconds by integer division:
                // 4500 becomes 4.
                m.Duration = ((long?)o["soundElem"]?["duration"] ?? 0) / 1000;
                break;
            case CtVideo:
                m._kind = "video";
                m._mediaUrl = (string?)o["videoElem"]?["videoUrl"] ?? "";
                m.Thumb = (string?)o["videoElem"]?["snapshotUrl"] ?? "";
                m.Duration = ((long?)o["videoElem"]?["duration"] ?? 0) / 1000;
                break;
            case CtFile:
                m._kind = "file";
                m._mediaUrl = (string?)o["fileElem"]?["sourceUrl"] ?? "";
                m.FileName = (string?)o["fileElem"]?["fileName"] ?? "";
                break;
            case CtCard:
                m._kind = "card";
                m.CardUserId = (string?)o["cardElem"]?["userID"] ?? "";
                m.CardName = (string?)o["cardElem"]?["nickname"] ?? "";
                break;
            case CtCustom:
                JsonObject? p = null;
                // Unparsable data, or JSON that is not an object, leaves p null. The empty object
                // used instead has no type and no signal, so it falls to the "nonTextMsg" text.
                try { p = JsonNode.Parse((string?)o["customElem"]?["data"] ?? "") as JsonObject; } catch { }
                m.ApplyPayload(p ?? new JsonObject(), false);
                break;
            // The kind stays "text"; the revoked flag alone changes what DisplayLine and the
            // visibilities show.
            case 111 or 2101: m._revoked = true; break;
            default:
                // Any other content type becomes a centred system line holding the SDK message's
                // brief.
                m._kind = "system";
                m._text = Protocol.BriefOf(o);
                break;
        }
        return m;
    }

    /// <summary>
    /// Prefixes the sender only when a name exists.
    /// </summary>
    public static string QuoteLine(string who, string brief) => who.Length > 0 ? who + ": " + brief : brief;

    /// <summary>
    /// Reads a custom payload (rentezoType ...) or, with envelope set, a decrypted secret envelope
    /// (kind ...): both carry the same fields.
    /// </summary>
    public void ApplyPayload(JsonObject p, bool envelope)
    {
        // Both paths read the same fields; only the key holding the type differs.
        var type = (string?)p[envelope ? "kind" : "rentezoType"] ?? "";
        if (envelope) Envelope = p;
        // The shared fields are read before the switch, so they are set for every type, and absent
        // ones are reset to empty or 0. Duration is taken as is, with no millisecond conversion.
        // Fields are written directly, so nothing is raised here.
        Target = (string?)p["target"] ?? "";
        _text = (string?)p["text"] ?? "";
        _mediaUrl = (string?)p["url"] ?? "";
        FileName = (string?)p["fileName"] ?? "";
        Duration = (long?)p["duration"] ?? 0;
        switch (type)
        {
            case "text" or "edit" or "reaction" or "sticker" or "image" or "voice" or "video" or "file" or "roundvideo":
                _kind = type;
                // A sticker keeps the plain text when it has no "sticker" field.
                if (type == "sticker") _text = (string?)p["sticker"] ?? _text;
                // A reaction with no "on" field counts as adding the emoji.
                if (type == "reaction") { _text = (string?)p["emoji"] ?? ""; ReactionOn = (bool?)p["on"] ?? true; }
                break;
            case "quote":
                _kind = "quote";
                QuotedId = (string?)p["quoteId"];
                QuotePreview = (string?)p["quoteText"] ?? "";
                break;
            case "secret": _kind = "secret"; IsSecret = true; break;
            case "poll": _kind = "poll"; PollId = (string?)p["pollID"] ?? ""; _text = (string?)p["question"] ?? ""; break;
            case "viewonce":
                _kind = "viewonce";
                ExpireAt = (long?)p["expireAt"] ?? 0;
                break;
            case "effect": _kind = "effect"; Effect = (string?)p["effect"] ?? ""; break;
            case "card":
                _kind = "card";
                CardUserId = (string?)p["userID"] ?? "";
                CardName = (string?)p["nickname"] ?? "";
                break;
            case "bot":
                _kind = "text";
                // Non-object entries of "buttons" are skipped, and a missing array gives no
                // buttons. Each button carries the bot's SenderId.
                Buttons = (p["buttons"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(b => new BotButton((string?)b["text"] ?? "", (string?)b["data"] ?? "", SenderId)).ToList();
                BotForm = p["action"] as JsonObject;
                break;
            // Only a plain custom payload with no type can be a call signal; rentezoSignal wins
            // when both signal fields are present.
            case "" when !envelope && ((string?)p["rentezoSignal"] ?? (string?)p["klyroSignal"]) is { } sig:
                _kind = CallEnds.Contains(sig) ? "call" : "signal";
                CallSignal = sig;
                CallType = (string?)p["callType"] ?? "";
                break;
            // Unknown types, and an envelope without "kind", show the localized non-text
            // placeholder.
            default: _kind = "text"; _text = Localization.Localize("nonTextMsg"); break;
        }
        // An envelope always marks the bubble secret, whatever kind it carried.
        if (envelope) IsSecret = true;
    }

    /// <summary>Adds or removes one user's reaction with an emoji.</summary>
    public void React(string userId, string emoji, bool on)
    {
        // Removing first and then adding moves the user to the end and never lists them twice. An
        // emoji left with no users, or one removed that was never there, is dropped.
        if (!ReactionUsers.TryGetValue(emoji, out var who)) ReactionUsers[emoji] = who = [];
        who.Remove(userId);
        if (on) who.Add(userId);
        else if (who.Count == 0) ReactionUsers.Remove(emoji);
        Refresh();
    }

    public bool ReactedBy(string userId, string emoji) => ReactionUsers.TryGetValue(emoji, out var w) && w.Contains(userId);

    // ---------- what the bubble template binds ----------
    static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Stickers draw outside the bubble via StickerVis; once revoked they fall back to a normal
    /// bubble.
    /// </summary>
    bool Bubble => !IsHidden && !(Kind == "sticker" && !IsRevoked);
    /// <summary>
    /// The &amp;&amp; binds tighter than ||. Listed kinds get a chip unless revoked or burned, and
    /// a secret image also gets a chip unless revoked, because ImageVis hides secret images.
    /// </summary>
    bool Chip => !IsRevoked && !IsBurned && Kind is "voice" or "video" or "roundvideo" or "file" or "poll" or "call" or "viewonce" or "card"
        || Kind == "image" && IsSecret && !IsRevoked;

    /// <summary>
    /// The first bubble of a run gets an 8 px gap above it, and later ones 2 px.
    /// </summary>
    public Thickness RowMargin => new(0, RunStart ? 8 : 2, 0, 0);
    public Visibility DayVis => UiHelper.Vis(DayStart && DayLabel.Length > 0);
    public HorizontalAlignment Align => IsSystem ? HorizontalAlignment.Center : IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public Visibility SelectVis => UiHelper.Vis(Selecting);
    public Visibility AvatarVis => UiHelper.Vis(InGroup && !IsMine && !IsSystem);
    public Visibility AvatarImgVis => UiHelper.Vis(RunEnd);
    public ImageSource? AvatarSrc => UiHelper.Img(SenderFace);
    public Visibility SenderNameVis => UiHelper.Vis(InGroup && !IsMine && !IsSystem && RunStart);
    public Visibility StickerVis => UiHelper.Vis(Kind == "sticker" && !IsRevoked);
    public Visibility BubbleVis => UiHelper.Vis(Bubble);
    public Brush BubbleBrush => Res(IsMine ? "EEBubbleOutBrush" : "EEBubbleOtherBrush");
    public double BubbleOpacity => IsRevoked || IsFailed ? 0.6 : 1;
    public Visibility TailPeerVis => UiHelper.Vis(!IsMine && !IsSystem && RunEnd);
    public Visibility TailMineVis => UiHelper.Vis(IsMine && RunEnd);
    public Brush BubbleBorder => Res("EEBorderBrush");
    /// <summary>
    /// Only the last bubble of a run gets the tail corner: radius 4 at bottom-right for mine,
    /// bottom-left for a peer's, 14 elsewhere.
    /// </summary>
    public CornerRadius BubbleRadius => !RunEnd || IsSystem ? new(14) : IsMine ? new(14, 14, 4, 14) : new(14, 14, 14, 4);
    public Visibility QuoteVis => UiHelper.Vis(Kind == "quote" && !IsRevoked);
    public Brush QuoteBarBrush => Res("EEAccentBrush");
    public Brush QuoteFg => Res("EEInkSoftBrush");
    public Visibility ImageVis => UiHelper.Vis(Kind == "image" && !IsSecret && !IsRevoked);
    /// <summary>
    /// The thumbnail is preferred; with none, the media URL itself is loaded.
    /// </summary>
    public ImageSource? ImageSrc => UiHelper.ImgMedia(Thumb.Length > 0 ? Thumb : MediaUrl);
    public Visibility MediaChipVis => UiHelper.Vis(Chip);
    public Brush ChipIconBg => Res("EEAccentSoftBrush");
    public Brush ChipIconFg => Res("EEAccentBrush");
    public Brush BubbleFg => Res("EEInkBrush");
    public Brush MetaFg => Res("EEChatMetaBrush");

    /// <summary>
    /// Glyph codes picked by kind; a call picks the video glyph only for video calls.
    /// </summary>
    public string MediaChipIcon => Kind switch
    {
        "voice" => "\uE720",
        "video" or "roundvideo" => "\uE714",
        "file" => "\uE7C3",
        "poll" => "\uE9D2",
        "call" => CallType == "video" ? "\uE714" : "\uE717",
        "viewonce" => "\uE7B3",
        "card" => "\uE77B",
        _ => "\uE91B",
    };

    /// <summary>
    /// Call lengths read as minutes:seconds, so Duration 125 gives " 2:05", and 0 adds nothing.
    /// Poll text adds a voter line only once Poll is loaded.
    /// </summary>
    public string ChipText => Kind switch
    {
        "voice" => Localization.FormatText(IsSecret ? "encVoiceSecs" : "previewVoiceSecs", Duration),
        "video" => Localization.Localize(IsSecret ? "encVideo" : "previewVideo"),
        "roundvideo" => Localization.Localize(IsSecret ? "encRoundVideo" : "previewRoundVideo"),
        "file" => Localization.FormatText(IsSecret ? "encFileNamed" : "previewFileNamed", FileName),
        "image" => Localization.Localize("encImage"),
        "poll" => Localization.FormatText("previewPollQ", Text) + (Poll is { } p
            ? "\n" + Localization.FormatText("pollParticipants", p.TotalVoters)
              + (p.Closed ? " · " + Localization.Localize("pollClosed") : "") : ""),
        "call" => Localization.Localize(CallSignal switch
        {
            "cancel" => "briefCallCancelled",
            "timeout" => "briefCallMissed",
            "reject" => "briefCallRejected",
            "busy" => "briefCallBusy",
            _ => "briefCallEnded",
        }) + (Duration > 0 ? $" {Duration / 60}:{Duration % 60:00}" : ""),
        "viewonce" => Localization.Localize(ViewOnceExpiredBox ? "burnedLabel" : "previewViewOnce"),
        "card" => Localization.FormatText("previewContactNamed", CardName.Length > 0 ? CardName : CardUserId),
        _ => "",
    };

    /// <summary>
    /// Revoked wins over burned. Only text-like kinds show their Text. A Note is joined below it
    /// after "— ", or stands alone for media kinds; "Hi" with note "Hola" gives "Hi\n— Hola".
    /// </summary>
    public string DisplayLine
    {
        get
        {
            if (IsRevoked) return Localization.Localize("msgRevoked");
            if (IsBurned) return Localization.Localize("burnedLabel");
            var t = Kind is "text" or "quote" or "effect" or "system" or "secret" ? Text : "";
            return Note.Length == 0 ? t : t.Length == 0 ? Note : t + "\n— " + Note;
        }
    }

    /// <summary>
    /// Text shows only inside a drawn bubble and only when DisplayLine has something.
    /// </summary>
    public Visibility TextVis => UiHelper.Vis(Bubble && DisplayLine.Length > 0);
    public Visibility LinkVis => UiHelper.Vis(LinkTitle.Length > 0 && !IsRevoked);
    public Visibility LinkDescVis => UiHelper.Vis(LinkDesc.Length > 0);
    public Visibility ButtonsVis => UiHelper.Vis(Buttons.Count > 0 && !IsRevoked);
    public Visibility SecretVis => UiHelper.Vis(IsSecret);
    public string SecretGlyph => "\uE72E";
    public Visibility EditedVis => UiHelper.Vis(IsEdited && !IsRevoked);
    public string ProgressText => Progress is { } p ? Localization.FormatText("uploadProgress", p) : "";
    public Visibility ProgressVis => UiHelper.Vis(Progress.HasValue);
    public string TimeText => UiHelper.TimeShort(SendTime);
    public Visibility SendingVis => UiHelper.Vis(IsMine && Status == 1);
    public string ReadCheckGlyph => "\uE916";
    /// <summary>
    /// SentVis and ReadVis split on IsRead, so at most one of the two ticks shows, and only for my
    /// sent, unrevoked messages.
    /// </summary>
    public Visibility SentVis => UiHelper.Vis(IsMine && Status == 2 && !IsRead && !IsRevoked);
    public Visibility ReadVis => UiHelper.Vis(IsMine && Status == 2 && IsRead && !IsRevoked);
    /// <summary>
    /// Builds a fresh list on every read; Mine is true when MyUserId is among the emoji's users.
    /// </summary>
    public List<ReactionChip> ReactionChips => ReactionUsers.Select(r => new ReactionChip(this, r.Key, r.Value.Count, r.Value.Contains(MyUserId))).ToList();
    public Visibility ReactVis => UiHelper.Vis(ReactionUsers.Count > 0 && !IsRevoked);
    /// <summary>
    /// Time and status move outside when there is no bubble, as for stickers, or when the send
    /// failed so the retry control sits there.
    /// </summary>
    public Visibility OuterMetaVis => UiHelper.Vis(IsFailed || !Bubble);
    public Visibility FailedVis => UiHelper.Vis(IsFailed);
    public bool CanOpenAttach => !ViewOnceExpiredBox && !IsRevoked && !IsBurned;
    /// <summary>
    /// Media that can no longer be opened is drawn at 45% opacity.
    /// </summary>
    public double AttachDim => CanOpenAttach ? 1 : 0.45;
}

/// <summary>One reaction under a bubble: the emoji, how many chose it, and whether I did.</summary>
public sealed record ReactionChip(ChatMessage Owner, string Emoji, int Count, bool Mine)
{
    /// <summary>
    /// A count of 1 shows just the emoji; 3 shows the emoji, a space and 3.
    /// </summary>
    public string Label => Count > 1 ? Emoji + " " + Count : Emoji;
}

/// <summary>What a failed bubble needs to be sent again (the Tag of its resend button).</summary>
public sealed record RetryPayload
{
    /// <summary>
    /// Kind picks how the resend rebuilds the message: TempFile for the four media kinds, Text for
    /// KindText, Custom for KindCustom.
    /// </summary>
    public const int KindText = 0, KindImage = 1, KindVoice = 2, KindFile = 3, KindVideo = 4, KindCustom = 5;
    public string? MsgId { get; init; }
    /// <summary>
    /// Not filled by construction; SendMediaAsync attaches it with a with-expression once the
    /// bubble exists.
    /// </summary>
    public ChatMessage Bubble { get; init; } = null!;
    public int Kind { get; init; }
    /// <summary>The local file of an image, voice, video or file message.</summary>
    public string? TempFile { get; init; }
    public string? Text { get; init; }
    public long Duration { get; init; }
    /// <summary>The payload of a custom message (rentezoType ...), for KindCustom.</summary>
    public string? Custom { get; init; }
}
