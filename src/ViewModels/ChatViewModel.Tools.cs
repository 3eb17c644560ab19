/*
 * Adds the conversation tools that sit beside core messaging: polls, schedules, stars, pins,
 * reports, forwarding, AI helpers, link cards, bot forms, stickers, effects, contact cards,
 * search, jumps and invite links. Most calls go to BridgeApi or IMService with MyToken and
 * MyUserId, and failures end up in Toast instead of propagating. Pins and slow mode live in the
 * group's ex JSON: GroupExAsync reads it, SetPinAsync rewrites it, and LoadGroupExAsync refreshes
 * PinnedList, the pin banner and _slowModeSec. App-specific messages go out through
 * SendCustomAsync tagged with a rentezoType. Jumps page older history through OlderAsync until the
 * target is loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

/// <summary>A pinned group message; the pins live in the group's ex JSON under "pinned".</summary>
public sealed record PinnedMessage(string ClientMsgId, string Author, string Text);

// The chat's other tools: polls, schedules, stars, pins, forwarding, AI, link previews, bots, stickers,
// effects, contact cards, search and jumps, invite links and reports.
public sealed partial class ChatViewModel
{
    /// <summary>
    /// Filled by SuggestAsync and emptied by ApplySuggestion or DismissSuggestions; HasSuggestions
    /// is kept equal to "not empty".
    /// </summary>
    public ObservableCollection<string> Suggestions { get; } = [];
    /// <summary>
    /// Rebuilt in full from the group's ex on each LoadGroupExAsync, oldest pin first.
    /// </summary>
    public ObservableCollection<PinnedMessage> PinnedList { get; } = [];

    [ObservableProperty] private bool hasSuggestions;
    [ObservableProperty] private string pinnedText = "";
    [ObservableProperty] private Visibility pinnedVis = Visibility.Collapsed;
    [ObservableProperty] private string? botAction;
    [ObservableProperty] private string botTitle = "";
    [ObservableProperty] private string botPrompt = "";
    [ObservableProperty] private string[] botParams = [];
    /// <summary>
    /// Send time of the bot form now shown. Starting at -1 lets the first form with any time be
    /// taken.
    /// </summary>
    long _botFormAt = -1;

    /// <summary>The newest form a bot sent (action {id, title, prompt, params}) drives the composer's bot button.</summary>
    void TakeBotForm(JsonObject form, long at)
    {
        // Only strictly older forms are rejected. Older pages loaded by history scrolling carry
        // older times, so they cannot replace a newer form, while re-reading the same form
        // overwrites it with the same values.
        if (at < _botFormAt) return;
        _botFormAt = at;
        BotAction = (string?)form["id"];
        BotTitle = (string?)form["title"] ?? "";
        BotPrompt = (string?)form["prompt"] ?? "";
        // A missing params array gives an empty array. Null entries become "", so the length still
        // matches the JSON array.
        BotParams = (form["params"] as JsonArray ?? []).Select(p => (string?)p ?? "").ToArray();
    }

    /// <summary>
    /// Short text for star, pin and report snapshots. Secret, raw-less, text and quote messages use
    /// their text, or ChipText when the text is empty. Other kinds are summarised from their raw
    /// JSON.
    /// </summary>
    string Brief(ChatMessage m) => m.IsSecret || m.RawJson is null || m.Kind is "text" or "quote"
        ? (m.Text.Length > 0 ? m.Text : m.ChipText) : Protocol.BriefOf(JsonNode.Parse(m.RawJson) as JsonObject ?? []);

    // ===== polls =====

    public async Task CreatePollAsync(string question, List<string> options, bool multi, bool anonymous)
    {
        // The poll is created on the bridge before the message carrying its id is sent. An
        // exception from either step shows createPollFailed.
        try
        {
            var id = await BridgeApi.PollCreateAsync(MyToken, MyUserId, question, options, multi, anonymous);
            await SendCustomAsync(new JsonObject { ["rentezoType"] = "poll", ["pollID"] = id, ["question"] = question });
        }
        catch { Toast = Localization.Localize("createPollFailed"); }
    }

    /// <summary>
    /// Reading and voting both go through PollCallAsync, so every bubble of the poll shows the
    /// server's latest counts.
    /// </summary>
    public Task<BridgeApi.Poll?> GetPollAsync(string pollId) => PollCallAsync(pollId, () => BridgeApi.PollGetAsync(MyToken, MyUserId, pollId));

    public Task<BridgeApi.Poll?> VotePollAsync(string pollId, List<int> optionIndexes) =>
        PollCallAsync(pollId, () => BridgeApi.PollVoteAsync(MyToken, MyUserId, pollId, optionIndexes));

    /// <summary>The poll as the server has it now; its bubbles show the counts.</summary>
    async Task<BridgeApi.Poll?> PollCallAsync(string pollId, Func<Task<BridgeApi.Poll>> call)
    {
        try
        {
            var p = await call();
            // Several bubbles can carry the same poll id. Each one gets the same Poll object and
            // is redrawn.
            foreach (var m in Messages.Where(m => m.PollId == pollId)) { m.Poll = p; m.Refresh(); }
            return p;
        }
        catch (Exception ex)
        {
            // A null result tells the caller the call failed; the toast carries the reason.
            Toast = Localization.FormatText("opFailed", ex.Message);
            return null;
        }
    }

    // ===== schedules =====

    /// <summary>Has the bridge send <paramref name="text"/> here at <paramref name="sendAtMs"/>.</summary>
    public async Task<bool> ScheduleAsync(string text, long sendAtMs)
    {
        try
        {
            // For a group the peer argument is "" and GroupId names the target. In a one-to-one
            // chat GroupId is "" (the constructor turns null into ""), and PeerId names the
            // target.
            await BridgeApi.ScheduleCreateAsync(MyToken, MyUserId, IsGroup ? "" : PeerId, GroupId, text, sendAtMs);
            Toast = Localization.Localize("scheduleSet");
            return true;
        }
        catch
        {
            Toast = Localization.Localize("createScheduleFailed");
            return false;
        }
    }

    public async Task CancelScheduleAsync(string scheduleId)
    {
        try
        {
            await BridgeApi.ScheduleCancelAsync(MyToken, MyUserId, scheduleId);
            Toast = Localization.Localize("cancelledLabel");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    // ===== stars, pins, reports =====

    [RelayCommand]
    private async Task StarAsync(ChatMessage m)
    {
        try
        {
            // The snapshot stored with the star is Brief(m), so the starred entry can be shown
            // without the original message.
            await BridgeApi.StarAddAsync(MyToken, MyUserId, new Dictionary<string, object?>
            {
                ["clientMsgID"] = m.ClientMsgId, ["conversationID"] = ConversationId, ["contentType"] = m.ContentType,
                ["senderNickname"] = m.SenderName, ["snapshot"] = Brief(m), ["sendTime"] = m.SendTime,
            });
            Toast = Localization.Localize("starredToast");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    /// <summary>The group's ex as a JSON object; null when it holds something else (a channel's marker), which a write would lose.</summary>
    async Task<JsonObject?> GroupExAsync()
    {
        // A missing group gives an empty ex and so an empty object. For example, an ex of ""
        // returns an empty object, an object string parses, a JSON array parses but is not an
        // object and returns null, and non-JSON text throws and returns null.
        var g = (await IMService.Shared.GetGroupsInfoAsync(new IdList<string>(GroupId))).FirstOrDefault() as JsonObject;
        var ex = (string?)g?["ex"] ?? "";
        try { return ex.Length == 0 ? [] : JsonNode.Parse(ex) as JsonObject; }
        catch { return null; }
    }

    /// <summary>Reads the group's ex: its pins and its slow mode.</summary>
    async Task LoadGroupExAsync()
    {
        // Any failure is swallowed; whatever was already assigned before it stays.
        try
        {
            // An ex that is not a JSON object is read as empty: no pins and slow mode 0.
            var ex = await GroupExAsync() ?? [];
            // SendTextAsync reads _slowModeSec to space out a non-admin member's messages.
            _slowModeSec = (int?)ex["slowModeSec"] ?? 0;
            // Entries that are not objects are skipped, and missing fields become "".
            var pins = (ex["pinned"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(p => new PinnedMessage((string?)p["clientMsgID"] ?? "", (string?)p["author"] ?? "", (string?)p["text"] ?? "")).ToList();
            PinnedList.Clear();
            foreach (var p in pins) PinnedList.Add(p);
            var last = pins.LastOrDefault();
            // The banner quotes the newest (last) pin. With 3 pins it also appends pinnedMore
            // formatted with 3.
            PinnedText = last is null ? "" : ChatMessage.QuoteLine(last.Author, last.Text)
                + (pins.Count > 1 ? Localization.FormatText("pinnedMore", pins.Count) : "");
            PinnedVis = UiHelper.Vis(last != null);
        }
        catch { }
    }

    void OnGroupChanged(JsonObject g)
    {
        // IMService raises this on SDK threads. Only this group's changes pass, and the reload
        // runs on the captured context through Post.
        if (IsGroup && (string?)g["groupID"] == GroupId) Post(() => _ = LoadGroupExAsync());
    }

    /// <summary>Changes the pin list kept in the group's ex and writes it back when it changed.</summary>
    async Task<bool> SetPinAsync(Func<JsonArray, bool> change)
    {
        // A null ex means something other than a JSON object is stored. Throwing here leaves it
        // untouched, and the caller's catch shows the onlyGroupPin text in its failure toast.
        var ex = await GroupExAsync() ?? throw new InvalidOperationException(Localization.Localize("onlyGroupPin"));
        // A missing or non-array "pinned" value is replaced with an empty array.
        if (ex["pinned"] is not JsonArray pins) ex["pinned"] = pins = [];
        // When the change callback returns false, nothing is written and nothing is reloaded.
        if (!change(pins)) return false;
        // The whole ex object is written back, so other keys such as slowModeSec are kept.
        await IMService.Shared.SetGroupExAsync(GroupId, ex.ToJsonString());
        // Reloading makes PinnedList and the banner show what was just stored.
        await LoadGroupExAsync();
        return true;
    }

    public async Task PinMessageAsync(ChatMessage m)
    {
        // Pins exist only in a group's ex, so other chats return at once.
        if (!IsGroup) return;
        try
        {
            await SetPinAsync(pins =>
            {
                // An id that is already pinned leaves the list unchanged, so no write happens.
                if (pins.OfType<JsonObject>().Any(p => (string?)p["clientMsgID"] == m.ClientMsgId)) return false;
                pins.Add(new JsonObject { ["clientMsgID"] = m.ClientMsgId, ["author"] = m.SenderName, ["text"] = Brief(m) });
                return true;
            });
            Toast = Localization.Localize("pinnedToast");
        }
        catch (Exception ex) { Toast = Localization.FormatText("pinFailed", ex.Message); }
    }

    public async Task UnpinAsync(string clientMsgId)
    {
        try
        {
            await SetPinAsync(pins =>
            {
                var hit = pins.OfType<JsonObject>().FirstOrDefault(p => (string?)p["clientMsgID"] == clientMsgId);
                // Only the first matching entry is removed. An id that is not pinned returns false
                // and skips the write.
                return hit != null && pins.Remove(hit);
            });
            Toast = Localization.Localize("unpinnedToast");
        }
        catch (Exception ex) { Toast = Localization.FormatText("unpinFailed", ex.Message); }
    }

    public async Task ReportMessageAsync(ChatMessage m)
    {
        try
        {
            // GroupId is "" in a one-to-one chat. The snapshot is the same Brief text used for
            // stars and pins.
            await BridgeApi.ReportAsync(MyToken, MyUserId, "message", "", m.SenderId, GroupId, m.ClientMsgId, Brief(m));
            Toast = Localization.Localize("reportSubmitted");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    // ===== forwarding =====

    /// <summary>Sends a copy of a message to the conversation <paramref name="convId"/> (si_... or sg_...).</summary>
    public async Task<bool> ForwardAsync(ChatMessage m, string convId, string name)
    {
        // Secret, revoked and raw-less messages, and view-once, call and system kinds, are refused
        // before any send.
        if (m.IsSecret || m.IsRevoked || m.RawJson is null || m.Kind is "viewonce" or "call" or "system")
        {
            Toast = Localization.Localize(m.IsSecret ? "secretNoForward" : "forwardNotSupported");
            return false;
        }
        // Turns the conversation id into a send target. With MyUserId "u1": "sg_g9" gives gid
        // "g9"; "si_u1_u2" skips 3+2+1 = 6 characters, which is 4+MyUserId.Length, and gives uid
        // "u2"; "si_u2_u1" trims "si_" and "_u1" to get "u2". Any other shape leaves both ids
        // empty.
        string gid = "", uid = "";
        if (convId.StartsWith("sg_", StringComparison.Ordinal)) gid = convId[3..];
        else if (convId.StartsWith("si_" + MyUserId + "_", StringComparison.Ordinal)) uid = convId[(4 + MyUserId.Length)..];
        else if (convId.StartsWith("si_", StringComparison.Ordinal) && convId.EndsWith("_" + MyUserId, StringComparison.Ordinal))
            uid = convId[3..^(MyUserId.Length + 1)];
        try
        {
            var json = IMService.Shared.CreateForwardMessage(m.RawJson);
            var (code, msg, data) = await IMService.Shared.SendMessageAsync(json, uid, gid, null);
            // A nonzero SDK code is thrown as an exception, so it reaches the same forwardFailed
            // toast as other errors.
            if (code != 0) throw new IMException(code, msg);
            // A forward into this same conversation is appended here, unless Find shows the
            // NewMessage handler already added that id.
            if (convId == ConversationId && JsonNode.Parse(data) is JsonObject sent && Find((string?)sent["clientMsgID"] ?? "") is null)
                Append(await ReadAsync(sent));
            Toast = Localization.Localize("forwarded");
            return true;
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("forwardFailed", ex.Message);
            return false;
        }
    }

    // ===== AI =====

    /// <summary>The last messages with text, as the AI endpoints take them.</summary>
    List<BridgeApi.AiMsg> Recent(int n) => Messages
        .Where(m => !m.IsRevoked && m.Kind is "text" or "quote" or "effect" && m.Text.Length > 0)
        .TakeLast(n).Select(m => new BridgeApi.AiMsg(m.IsMine, m.SenderName.Length > 0 ? m.SenderName : m.SenderId, m.Text)).ToList();

    /// <summary>
    /// The toolkit generates TranslateCommand from this method. The translation into the UI
    /// language is stored in Note, under the bubble.
    /// </summary>
    [RelayCommand]
    private async Task TranslateAsync(ChatMessage m)
    {
        // Messages without text, such as media, and revoked messages are skipped.
        if (m.Text.Length == 0 || m.IsRevoked) return;
        try
        {
            m.Note = await BridgeApi.AiTranslateAsync(MyToken, MyUserId, m.Text, Localization.Lang);
            m.Refresh();
        }
        catch (Exception ex) { Toast = Localization.FormatText("translateFailed", ex.Message); }
    }

    /// <summary>Writes a voice message's words under it.</summary>
    public async Task TranscribeAsync(ChatMessage m)
    {
        if (m.Kind != "voice") return;
        if (m.IsSecret) { Toast = Localization.Localize("secretVoiceNoTranscribe"); return; }
        // Only an uploaded voice message with an http(s) URL can be transcribed. A local path gets
        // voiceNotUploaded.
        if (!m.MediaUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { Toast = Localization.Localize("voiceNotUploaded"); return; }
        try
        {
            // The progress toast is cleared to null on a non-empty result, or replaced by
            // noContentRecognized on an empty one.
            Toast = Localization.Localize("transcribing");
            var text = await BridgeApi.AiTranscribeAsync(MyToken, MyUserId, m.MediaUrl);
            Toast = text.Length == 0 ? Localization.Localize("noContentRecognized") : null;
            // Note is set even when the result is empty, which clears an earlier transcript.
            m.Note = text;
            m.Refresh();
        }
        catch (Exception ex) { Toast = Localization.FormatText("transcribeFailed", ex.Message); }
    }

    [RelayCommand]
    private async Task SuggestAsync()
    {
        // Recent takes the 20 newest text, quote and effect messages that are not revoked and have
        // text, in list order. A sender without a name is given by id.
        var recent = Recent(20);
        if (recent.Count == 0) { Toast = Localization.Localize("noAnalyzableMsgs"); return; }
        try
        {
            var list = await BridgeApi.AiSuggestAsync(MyToken, MyUserId, recent);
            Suggestions.Clear();
            // Empty suggestions are dropped before counting.
            foreach (var s in list.Where(s => s.Length > 0)) Suggestions.Add(s);
            HasSuggestions = Suggestions.Count > 0;
            if (!HasSuggestions) Toast = Localization.Localize("noSuggestions");
        }
        catch (Exception ex) { Toast = Localization.FormatText("aiSuggestFailed", ex.Message); }
    }

    public void ApplySuggestion(string text)
    {
        // Setting DraftText fires OnDraftTextChanged, which may send a typing signal while the
        // composer has focus.
        DraftText = text;
        DismissSuggestions();
    }

    public void DismissSuggestions()
    {
        Suggestions.Clear();
        HasSuggestions = false;
    }

    public async Task<BridgeApi.AiSummaryResult?> SummaryAsync()
    {
        // Summaries use up to 100 messages, bot insight uses 30 and suggestions use 20.
        var recent = Recent(100);
        if (recent.Count == 0) { Toast = Localization.Localize("noSummarizableMsgs"); return null; }
        try { return await BridgeApi.AiSummaryAsync(MyToken, MyUserId, recent); }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("aiSummaryFailed", ex.Message);
            return null;
        }
    }

    /// <summary>The AI's reading of the recent conversation, shown in the bot form while it is filled in.</summary>
    public async Task<string> RunBotAwareInsightAsync()
    {
        var recent = Recent(30);
        if (recent.Count == 0) return Localization.Localize("noAnalyzableMsgs");
        // Failure comes back as text for the bot form to show, instead of as a toast.
        try { return (await BridgeApi.AiSummaryAsync(MyToken, MyUserId, recent)).Summary; }
        catch (Exception ex) { return Localization.FormatText("aiSummaryFailed", ex.Message); }
    }

    /// <summary>Fills a bubble's link card from the first link in its text.</summary>
    async Task PreviewLinkAsync(ChatMessage m)
    {
        var url = m.LinkUrl;
        // A bubble with no link, or with a title already filled, is skipped. LoadPageAsync and
        // Append both call this, so the check stops repeat fetches. Errors below are ignored.
        if (url.Length == 0 || m.LinkTitle.Length > 0) return;
        try
        {
            if (await BridgeApi.LinkPreviewAsync(MyToken, MyUserId, url) is not { } p) return;
            // An empty page title falls back to the site name.
            m.LinkTitle = p.Title.Length > 0 ? p.Title : p.SiteName;
            m.LinkDesc = p.Description;
            m.Refresh();
        }
        catch { }
    }

    // ===== bots, stickers, effects, cards, silent =====

    /// <summary>A message to the bot: free text, or the command of a form action with its values.</summary>
    public Task SendBotAsync(string text, string? actionId = null, Dictionary<string, string>? vals = null, bool hasParams = false)
    {
        // With actionId "book", hasParams true and values "a" and "b", the text becomes "/book a
        // b", in dictionary enumeration order. Without hasParams it is "/book". The passed text is
        // replaced either way.
        if (!string.IsNullOrEmpty(actionId))
            text = "/" + actionId + (hasParams && vals != null ? " " + string.Join(" ", vals.Values) : "");
        // Because the text is non-null, SendTextAsync sends it plainly: no edit, no reply, and the
        // draft is left alone.
        return SendTextAsync(text, false);
    }

    public async Task BotClickAsync(BotButton b)
    {
        // Button clicks go to the bridge and are not sent as chat messages.
        try { await BridgeApi.BotClickAsync(MyToken, MyUserId, b.BotId, b.Data); }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public async Task SendStickerAsync(string sticker)
    {
        // Only exceptions reach this catch. A failed send that returns false has already set its
        // own toast in SendBuiltAsync.
        try { await SendCustomAsync(new JsonObject { ["rentezoType"] = "sticker", ["sticker"] = sticker }); }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>Text that plays an effect (EffectOverlay's names) on both screens.</summary>
    public async Task SendEffectAsync(string text, string effect)
    {
        // SendBuiltAsync raises EffectRequested once the send succeeds, and ReceiveAsync raises it
        // on the other side.
        try { await SendCustomAsync(new JsonObject { ["rentezoType"] = "effect", ["text"] = text, ["effect"] = effect }); }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>Sends the draft with a scene effect ("none" sends it plainly).</summary>
    public async Task SendSceneEffectAsync(string effect)
    {
        // The text is captured before the draft is cleared below.
        var text = DraftText?.Trim() ?? "";
        // "none" leaves the draft to SendTextAsync, so edit, reply and slow-mode handling apply.
        // The effect path clears the draft itself and does not go through them.
        if (effect == "none") { await SendTextAsync(null, false); return; }
        DraftText = "";
        // An empty draft still plays the effect, carrying "🎉" as its text.
        await SendEffectAsync(text.Length > 0 ? text : "🎉", effect);
    }

    /// <summary>A contact card of the user with this id (name and face from the SDK).</summary>
    public async Task SendContactCardAsync(string userId)
    {
        try
        {
            // Nickname and face are looked up at the top level first, then under publicInfo,
            // falling back to the user id and "".
            var u = (await IMService.Shared.GetUsersInfoAsync([userId])).FirstOrDefault() as JsonObject;
            await SendContactCardAsync(userId, (string?)u?["nickname"] ?? (string?)u?["publicInfo"]?["nickname"] ?? userId,
                (string?)u?["faceURL"] ?? (string?)u?["publicInfo"]?["faceURL"] ?? "");
        }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    public async Task SendContactCardAsync(string userId, string nickname, string faceUrl)
    {
        try { await SendCustomAsync(new JsonObject { ["rentezoType"] = "card", ["userID"] = userId, ["nickname"] = nickname, ["faceURL"] = faceUrl }); }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>Sends the draft without a notification on the other side (the message's ex says silent).</summary>
    public Task SendSilentAsync() => SendTextAsync(null, silent: true);

    // ===== search and jumps =====

    /// <summary>
    /// Messages of this conversation of the given content types, newest first: the keyword applies
    /// where the types include text (101); linksOnly keeps those whose text holds a link.
    /// </summary>
    public async Task<IEnumerable<(string displayText, string time, string mid)>?> SearchMessagesAsync(string typeName, string keyword, int[] types, bool linksOnly)
    {
        try
        {
            // The keyword is sent only when text types are searched and links are not requested.
            // The link filter is applied locally below instead.
            var kw = types.Contains(ChatMessage.CtText) && !linksOnly ? keyword : "";
            // Up to 100 SDK results are flattened into their matched messages and sorted newest
            // first.
            var hits = (await IMService.Shared.SearchLocalMessagesAsync(ConversationId, kw, 100, types)).OfType<JsonObject>()
                .SelectMany(r => Protocol.MatchedContentInfoOf(r).OfType<JsonObject>())
                .OrderByDescending(o => (long?)o["sendTime"] ?? 0).ToList();
            // The text content is checked, or else the quote text, for "http" in any case.
            if (linksOnly)
                hits = hits.Where(o => ((string?)o["textElem"]?["content"] ?? (string?)o["quoteElem"]?["text"] ?? "")
                    .Contains("http", StringComparison.OrdinalIgnoreCase)).ToList();
            // At most 50 entries come back, each as brief text, formatted time and message id.
            return hits.Take(50).Select(o => (Protocol.BriefOf(o), UiHelper.TimeSmart((long?)o["sendTime"] ?? 0), (string?)o["clientMsgID"] ?? "")).ToList();
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("opFailed", ex.Message);
            return null;
        }
    }

    /// <summary>Loads older pages until the message is in Messages; returns its bubble (null when it is not found).</summary>
    public async Task<ChatMessage?> JumpToMessageAsync(string clientMsgId)
    {
        // Each OlderAsync loads one page of 30. The loop stops when the id appears, or when
        // OlderAsync returns false because history ended, nothing is loaded yet, or it failed.
        while (Find(clientMsgId) is null && await OlderAsync()) { }
        var m = Find(clientMsgId);
        if (m is null) Toast = Localization.Localize("msgNotLoaded");
        return m;
    }

    /// <summary>Loads older pages back to that day; returns its first message (or the nearest later one).</summary>
    public async Task<ChatMessage?> JumpToDateAsync(DateTime day)
    {
        // Local midnight of the day as Unix milliseconds, using that date's own UTC offset.
        long start = new DateTimeOffset(day.Date, TimeZoneInfo.Local.GetUtcOffset(day.Date)).ToUnixTimeMilliseconds();
        // Paging continues while nothing is loaded or the oldest loaded message is at or after
        // midnight. With start 1000, an oldest time of 1500 loads another page, and 900 stops the
        // loop, since the whole day is then in.
        while ((Messages.Count == 0 || Messages[0].SendTime >= start) && await OlderAsync()) { }
        // The first message at or after midnight may belong to a later day when the chosen day had
        // none.
        var m = Messages.FirstOrDefault(x => x.SendTime >= start);
        if (m is null) Toast = Localization.Localize("noMsgOnDate");
        return m;
    }

    public async Task<string?> CreateGroupInviteLinkAsync()
    {
        try
        {
            var link = await BridgeApi.InviteCreateAsync(MyToken, MyUserId, GroupId);
            // An empty or null link still returns, so the caller receives it as is, after the
            // toast.
            if (string.IsNullOrEmpty(link)) Toast = Localization.Localize("inviteLinkFailedGen");
            return link;
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("inviteLinkFailed", ex.Message);
            return null;
        }
    }
}
