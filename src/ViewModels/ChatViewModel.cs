using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

/// <summary>
/// One conversation of ChatPage over IMService: history, live messages, sending, quotes, edits,
/// reactions, revoke/delete, typing, read marks and the draft. Edits and reactions travel as custom
/// messages (rentezoType "edit" / "reaction", or the same kinds inside a secret envelope) and change
/// their target bubble instead of showing one. IMService raises its events on SDK threads; they are
/// posted to the SynchronizationContext captured at construction (run inline when there is none).
/// </summary>
public sealed partial class ChatViewModel : ObservableObject, IDisposable
{
    const int PageSize = 30;

    readonly SynchronizationContext? _ctx;
    readonly Credentials _me;
    /// <summary>Edit and reaction messages seen so far, applied to their targets in send order.</summary>
    readonly List<ChatMessage> _changes = [];
    string _oldestId = "";
    bool _historyEnd, _disposed, _composerActive;
    ChatMessage? _quoted, _editing;
    int _peerTypingGen, _slowModeSec;
    long _lastSentAt, _typingSentAt;

    public ChatViewModel(string peerId, Credentials me, string? groupId, string? conversationId)
    {
        _ctx = SynchronizationContext.Current;
        _me = me;
        PeerId = peerId;
        GroupId = groupId ?? "";
        ConversationId = conversationId ?? (IsGroup ? Conversations.GroupId(GroupId) : Conversations.C2CPeer(peerId));
        var im = IMService.Shared;
        im.NewMessage += OnNewMessage;
        im.MessageRevoked += OnRevoked;
        im.ReadReceipts += OnReadReceipts;
        im.Typing += OnTyping;
        im.GroupsChanged += OnGroupChanged;
        E2E.E2E.KeyChangedEvent += OnKeyChanged;
    }

    public string PeerId { get; }
    public string GroupId { get; }
    public string ConversationId { get; }
    public string MyUserId => _me.UserId;
    public string MyToken => _me.ImToken;
    public bool IsGroup => GroupId.Length > 0;

    public ObservableCollection<ChatMessage> Messages { get; } = [];
    /// <summary>What the message list shows: the same items as Messages (hidden kinds never enter it).</summary>
    public ObservableCollection<ChatMessage> DisplayMessages => Messages;

    [ObservableProperty] private string? draftText;
    [ObservableProperty] private string? toast;
    [ObservableProperty] private bool peerTyping;
    [ObservableProperty] private bool peerBlocked;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private bool hasQuote;
    [ObservableProperty] private string quoteBanner = "";
    [ObservableProperty] private string editBanner = "";
    [ObservableProperty] private bool amGroupAdmin;
    [ObservableProperty] private double wallpaperOpacity = 1;

    /// <summary>Raised with an effect name (EffectOverlay's keys) when an effect message arrives or is sent.</summary>
    public event Action<string>? EffectRequested;

    void Post(Action a)
    {
        if (_ctx is null) a();
        else _ctx.Post(_ => { if (!_disposed) a(); }, null);
    }

    ChatMessage? Find(string id) => Messages.FirstOrDefault(m => m.ClientMsgId == id);

    ChatMessage Bubble(JsonObject o) => ChatMessage.FromJson(o, MyUserId, IsGroup);

    // ===== history =====

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        try
        {
            Messages.Clear();
            _changes.Clear();
            _oldestId = "";
            _historyEnd = false;
            await LoadPageAsync();
            // The draft the conversation keeps comes back unless the caller already set one.
            if (string.IsNullOrEmpty(DraftText))
            {
                var conv = (await IMService.Shared.GetAllConversationListAsync()).OfType<JsonObject>()
                    .FirstOrDefault(c => (string?)c["conversationID"] == ConversationId);
                var draft = (string?)conv?["draftText"];
                if (!string.IsNullOrEmpty(draft)) DraftText = draft;
            }
            if (IsGroup) await LoadGroupExAsync();
            else
            {
                PeerBlocked = (await IMService.Shared.GetBlackListAsync()).OfType<JsonObject>()
                    .Any(b => (string?)b["blockUserID"] == PeerId);
                PeerKeyChanged = E2E.E2E.KeyChanged(PeerId);
            }
            await MarkReadAsync();
        }
        catch (Exception ex) { Toast = ex.Message; }
    }

    [RelayCommand]
    private Task LoadMoreAsync() => OlderAsync();

    /// <summary>Loads one older page; false when there is none (or it failed).</summary>
    async Task<bool> OlderAsync()
    {
        if (_historyEnd || _oldestId.Length == 0) return false;
        try
        {
            await LoadPageAsync();
            return true;
        }
        catch (Exception ex)
        {
            Toast = ex.Message;
            return false;
        }
    }

    /// <summary>Loads the page older than the oldest one in, and puts its bubbles on top in time order.</summary>
    async Task LoadPageAsync()
    {
        var page = await IMService.Shared.GetHistoryMessagesAsync(ConversationId, _oldestId, PageSize);
        var list = (page["messageList"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        _historyEnd = (bool?)page["isEnd"] ?? list.Count < PageSize;
        if (list.Count > 0) _oldestId = (string?)list[0]["clientMsgID"] ?? "";
        var bubbles = new List<ChatMessage>();
        foreach (var o in list)
        {
            var m = await ReadAsync(o);
            if (m.IsHidden) AddChange(m);
            else if (Find(m.ClientMsgId) is null) bubbles.Add(m);
        }
        for (int i = 0; i < bubbles.Count; i++)
        {
            ApplyChanges(bubbles[i]);
            Messages.Insert(i, bubbles[i]);
            _ = PreviewLinkAsync(bubbles[i]);
        }
    }

    /// <summary>A bubble of the message JSON, its secret envelope opened.</summary>
    async Task<ChatMessage> ReadAsync(JsonObject o)
    {
        var m = Bubble(o);
        if (m.Kind == "secret")
        {
            JsonObject? env = null;
            try
            {
                env = await E2E.E2E.DecryptEnvelopeAsync(MyToken, MyUserId, PeerId, (string?)o["customElem"]?["data"] ?? "",
                    m.SenderId, m.ClientMsgId);
            }
            catch { }
            if (env != null) m.ApplyPayload(env, true);
            else m.Text = Localization.Localize("secretUndecryptable");
        }
        if (!m.IsMine && m.BotForm is { } form) TakeBotForm(form, m.SendTime);
        return m;
    }

    // ===== live messages =====

    bool Belongs(JsonObject o)
    {
        var gid = (string?)o["groupID"] ?? "";
        if (IsGroup || gid.Length > 0) return gid == GroupId;
        var s = (string?)o["sendID"];
        var r = (string?)o["recvID"];
        return (s == PeerId && r == MyUserId) || (s == MyUserId && r == PeerId);
    }

    void OnNewMessage(JsonObject o)
    {
        if (Belongs(o)) Post(() => _ = ReceiveAsync(o));
    }

    async Task ReceiveAsync(JsonObject o)
    {
        var m = await ReadAsync(o);
        if (m.IsHidden) { AddChange(m); return; }
        if (Find(m.ClientMsgId) is { } known)
        {
            known.SendTime = m.SendTime;
            known.Seq = m.Seq;
            known.Status = m.Status;
            known.Refresh();
            return;
        }
        ApplyChanges(m);
        Append(m);
        if (m.Kind == "effect") EffectRequested?.Invoke(m.Effect);
        if (!m.IsMine)
        {
            PeerTyping = false;
            await MarkReadAsync();
        }
    }

    /// <summary>Adds a bubble after every older one (live messages may arrive out of order).</summary>
    void Append(ChatMessage m)
    {
        int i = Messages.Count;
        while (i > 0 && Messages[i - 1].SendTime > m.SendTime && m.SendTime > 0) i--;
        Messages.Insert(i, m);
        _ = PreviewLinkAsync(m);
    }

    void OnRevoked(JsonObject r)
    {
        var id = (string?)r["clientMsgID"] ?? "";
        Post(() => { if (Find(id) is { } m) m.IsRevoked = true; });
    }

    void OnReadReceipts(JsonArray items)
    {
        var ids = items.OfType<JsonObject>()
            .Where(i => IsGroup ? (string?)i["groupID"] == GroupId : (string?)i["userID"] == PeerId)
            .SelectMany(i => (i["msgIDList"] as JsonArray ?? []).Select(x => (string?)x ?? "")).ToHashSet();
        if (ids.Count == 0) return;
        Post(() =>
        {
            foreach (var m in Messages.Where(m => m.IsMine && !m.IsRead && ids.Contains(m.ClientMsgId)))
            {
                m.IsRead = true;
                m.Refresh();
            }
        });
    }

    void OnTyping(string userId, string tip)
    {
        if (IsGroup || userId != PeerId) return;
        Post(() =>
        {
            PeerTyping = tip.Length > 0 && tip != "no";
            // A typing notice that is not renewed runs out after six seconds.
            int gen = ++_peerTypingGen;
            if (PeerTyping) _ = Task.Delay(6000).ContinueWith(_ => Post(() => { if (gen == _peerTypingGen) PeerTyping = false; }));
        });
    }

    // ===== edits and reactions =====

    void AddChange(ChatMessage e)
    {
        if (_changes.Any(x => x.ClientMsgId == e.ClientMsgId)) return;
        _changes.Add(e);
        if (Find(e.Target) is { } target) ApplyChanges(target);
    }

    /// <summary>Replays the edits and reactions aimed at a bubble, in send order.</summary>
    void ApplyChanges(ChatMessage m)
    {
        var aimed = _changes.Where(e => e.Target == m.ClientMsgId).OrderBy(e => e.SendTime).ToList();
        if (aimed.Count == 0) return;
        m.ReactionUsers.Clear();
        foreach (var e in aimed)
        {
            // Only the author of a message may edit it.
            if (e.Kind == "edit" && e.SenderId == m.SenderId)
            {
                m.Text = e.Text;
                m.IsEdited = true;
            }
            else if (e.Kind == "reaction") m.React(e.SenderId, e.Text, e.ReactionOn);
        }
        m.Refresh();
    }

    /// <summary>Sends an edit or reaction of <paramref name="target"/>: secret when the target is.</summary>
    async Task<bool> SendChangeAsync(ChatMessage target, JsonObject payload)
    {
        string? data;
        if (target.IsSecret)
        {
            payload["kind"] = (string?)payload["rentezoType"];
            payload.Remove("rentezoType");
            data = await E2E.E2E.BuildSecretEnvelopeAsync(MyToken, MyUserId, PeerId, payload);
            if (data == null) { Toast = Localization.Localize(payload["kind"]?.ToString() == "edit" ? "encEditFailed" : "secretNotEnabled"); return false; }
        }
        else data = payload.ToJsonString();
        var json = IMService.Shared.CreateCustomMessage(data, "", "");
        var (code, msg, sent) = await IMService.Shared.SendMessageAsync(json, IsGroup ? "" : PeerId, GroupId, null);
        if (code != 0) { Toast = Localization.FormatText("sendFailed", msg); return false; }
        if (JsonNode.Parse(sent) is JsonObject o)
        {
            var e = Bubble(o);
            if (target.IsSecret)
            {
                E2E.E2E.CachePlain(e.ClientMsgId, payload.ToJsonString());
                e.ApplyPayload(payload, true);
            }
            AddChange(e);
        }
        return true;
    }

    [RelayCommand]
    private async Task ReactAsync(string payload)
    {
        var bar = payload.IndexOf('|');
        if (bar <= 0 || Find(payload[..bar]) is not { } m) return;
        await SendReactionAsync(m, payload[(bar + 1)..]);
    }

    /// <summary>Toggles my reaction with <paramref name="emoji"/> on a bubble.</summary>
    public async Task SendReactionAsync(ChatMessage m, string emoji)
    {
        if (m.IsRevoked || emoji.Length == 0) return;
        try
        {
            await SendChangeAsync(m, new JsonObject
            {
                ["rentezoType"] = "reaction", ["target"] = m.ClientMsgId, ["emoji"] = emoji, ["on"] = !m.ReactedBy(MyUserId, emoji),
            });
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    // ===== sending =====

    /// <summary>
    /// Sends <paramref name="text"/>, or the draft when it is null: as an edit while editing, as a
    /// reply while quoting, through E2E in secret mode.
    /// </summary>
    [RelayCommand]
    private async Task SendAsync(string? text) => await SendTextAsync(text, silent: false);

    async Task SendTextAsync(string? text, bool silent)
    {
        var t = (text ?? DraftText ?? "").Trim();
        if (t.Length == 0) return;
        // Only the composer's draft (text null) goes out as an edit or a reply; a resend or a bot command is plain.
        var editing = text is null ? _editing : null;
        // Slow mode (the group's ex slowModeSec) spaces out the messages of members who are not admins.
        long wait = _lastSentAt + _slowModeSec * 1000L - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (IsGroup && !AmGroupAdmin && editing is null && wait > 0)
        {
            Toast = Localization.FormatText("slowModeWait", (wait + 999) / 1000);
            return;
        }
        if (text is null) DraftText = "";
        try
        {
            if (editing is { } target)
            {
                CancelEdit();
                if (t != target.Text)
                    await SendChangeAsync(target, new JsonObject { ["rentezoType"] = "edit", ["target"] = target.ClientMsgId, ["text"] = t });
                return;
            }
            var quote = text is null ? _quoted : null;
            if (text is null) CancelQuote();
            var retry = new RetryPayload { Kind = RetryPayload.KindText, Text = t };
            if (SecretMode && !IsGroup)
            {
                var env = new JsonObject { ["kind"] = quote is null ? "text" : "quote", ["text"] = t };
                if (quote != null) { env["quoteId"] = quote.ClientMsgId; env["quoteText"] = QuoteOf(quote); }
                await SendSecretAsync(env, retry);
                return;
            }
            var json = quote?.RawJson is { } q && !quote.IsSecret
                ? IMService.Shared.CreateQuoteMessage(t, q) : IMService.Shared.CreateTextMessage(t);
            if (await SendBuiltAsync(json, retry, silent: silent)) _lastSentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>
    /// Shows <paramref name="bubble"/> (or one made from the JSON) as sending, sends the message and
    /// marks it sent, or failed with what a resend needs.
    /// </summary>
    async Task<bool> SendBuiltAsync(string json, RetryPayload retry, ChatMessage? bubble = null, bool silent = false)
    {
        var o = JsonNode.Parse(json) as JsonObject ?? [];
        if (silent) o["ex"] = "{\"silent\":true}";
        var m = bubble ?? Bubble(o);
        m.ClientMsgId = (string?)o["clientMsgID"] ?? m.ClientMsgId;
        m.RawJson = o.ToJsonString();
        m.IsMine = true;
        m.MyUserId = MyUserId;
        if (m.SendTime == 0) m.SendTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        m.Status = 1;
        if (!Messages.Contains(m)) Append(m);
        var progress = new Progress<int>(p => { m.Progress = p < 100 ? p : null; m.Refresh(); });
        var (code, msg, data) = await IMService.Shared.SendMessageAsync(m.RawJson, IsGroup ? "" : PeerId, GroupId, null, progress);
        m.Progress = null;
        if (code == 0 && JsonNode.Parse(data) is JsonObject sent)
        {
            m.RawJson = sent.ToJsonString();
            m.SendTime = (long?)sent["sendTime"] ?? m.SendTime;
            m.Seq = (long?)sent["seq"] ?? 0;
            m.Retry = null;
            m.Status = 2;
            if (m.Kind == "effect") EffectRequested?.Invoke(m.Effect);
            return true;
        }
        m.Retry = retry with { MsgId = m.ClientMsgId, Bubble = m };
        m.Status = 3;
        Toast = Localization.FormatText("sendFailed", msg);
        return false;
    }

    /// <summary>Sends a custom message of the app's own (rentezoType ...), or its envelope in secret mode.</summary>
    async Task<bool> SendCustomAsync(JsonObject payload, RetryPayload? retry = null)
    {
        retry ??= new RetryPayload { Kind = RetryPayload.KindCustom, Custom = payload.ToJsonString() };
        if (SecretMode && !IsGroup)
        {
            payload["kind"] = (string?)payload["rentezoType"];
            payload.Remove("rentezoType");
            return await SendSecretAsync(payload, retry);
        }
        var json = IMService.Shared.CreateCustomMessage(payload.ToJsonString(), "", "");
        return await SendBuiltAsync(json, retry);
    }

    /// <summary>Encrypts an envelope for the peer's devices and sends it as a custom message.</summary>
    async Task<bool> SendSecretAsync(JsonObject env, RetryPayload retry, ChatMessage? bubble = null)
    {
        var data = await E2E.E2E.BuildSecretEnvelopeAsync(MyToken, MyUserId, PeerId, env);
        if (data == null)
        {
            Toast = Localization.Localize("secretNotEnabled");
            if (bubble != null) Messages.Remove(bubble);
            return false;
        }
        var json = IMService.Shared.CreateCustomMessage(data, "", "");
        var o = JsonNode.Parse(json) as JsonObject ?? [];
        // The sender cannot decrypt its own copy: the plaintext is kept under the message id.
        E2E.E2E.CachePlain((string?)o["clientMsgID"] ?? "", env.ToJsonString());
        var m = bubble ?? Bubble(o);
        m.ApplyPayload(env, true);
        return await SendBuiltAsync(json, retry, m);
    }

    /// <summary>Sends the bubble of a failed message again, in place of the failed one.</summary>
    public async Task ResendAsync(ChatMessage m)
    {
        if (m.Retry is not { } p) return;
        await RevokeAsync(m);
        switch (p.Kind)
        {
            case RetryPayload.KindImage: await SendImageAsync(p.TempFile!); break;
            case RetryPayload.KindVoice: await SendVoiceAsync(p.TempFile!, (int)p.Duration); break;
            case RetryPayload.KindVideo: await SendVideoAsync(p.TempFile!); break;
            case RetryPayload.KindFile: await SendFileAsync(p.TempFile!); break;
            case RetryPayload.KindCustom: if (JsonNode.Parse(p.Custom ?? "") is JsonObject c) await SendCustomAsync(c); break;
            default: await SendTextAsync(p.Text, false); break;
        }
    }

    // ===== quote / edit =====

    static string QuoteOf(ChatMessage m) =>
        ChatMessage.QuoteLine(m.SenderName, m.IsSecret || m.RawJson is null ? m.Text : Protocol.BriefOf(JsonNode.Parse(m.RawJson) as JsonObject ?? []));

    public void StartQuote(ChatMessage m)
    {
        if (IsEditing) CancelEdit();
        _quoted = m;
        QuoteBanner = Localization.FormatText("quotePrefix", QuoteOf(m));
        HasQuote = true;
    }

    public void StartEdit(ChatMessage m)
    {
        if (!m.IsMine || m.IsRevoked || m.Kind is not ("text" or "quote")) return;
        CancelQuote();
        _editing = m;
        EditBanner = Localization.Localize("editingBanner");
        IsEditing = true;
        DraftText = m.Text;
    }

    public void CancelQuote()
    {
        _quoted = null;
        QuoteBanner = "";
        HasQuote = false;
    }

    public void CancelEdit()
    {
        if (_editing is null) return;
        _editing = null;
        EditBanner = "";
        IsEditing = false;
        DraftText = "";
    }

    public void CancelQuoteOrEdit()
    {
        if (IsEditing) CancelEdit();
        else CancelQuote();
    }

    public string? QuotedMsgIdOf(ChatMessage m) => m.QuotedId;

    /// <summary>My newest text that can still be edited (the Up key in an empty composer).</summary>
    public ChatMessage? LastEditableMine() =>
        Messages.LastOrDefault(m => m.IsMine && !m.IsRevoked && m.Status == 2 && m.Kind is "text" or "quote");

    // ===== revoke / delete =====

    /// <summary>Revokes a message for everyone; one that never reached the server is only dropped here.</summary>
    [RelayCommand]
    private async Task RevokeAsync(ChatMessage m)
    {
        try
        {
            if (m.Status != 2)
            {
                Messages.Remove(m);
                try { await IMService.Shared.DeleteMessageAsync(ConversationId, m.ClientMsgId); } catch { }
                return;
            }
            await IMService.Shared.RevokeMessageAsync(ConversationId, m.ClientMsgId);
            m.IsRevoked = true;
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public async Task RevokeAsync(string msgId)
    {
        if (Find(msgId) is { } m) await RevokeAsync(m);
        else
        {
            try { await IMService.Shared.RevokeMessageAsync(ConversationId, msgId); }
            catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
        }
    }

    /// <summary>Deletes a message on this device.</summary>
    [RelayCommand]
    private async Task DeleteAsync(ChatMessage m)
    {
        try
        {
            if (m.Status == 2) await IMService.Shared.DeleteMessageAsync(ConversationId, m.ClientMsgId);
            Messages.Remove(m);
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    // ===== typing, read marks, draft =====

    /// <summary>The composer gained (true) or lost focus: while it has it, what is typed renews "typing" at most every 4 s.</summary>
    public void NotifyTyping(bool active)
    {
        if (IsGroup) return;
        _composerActive = active;
        _typingSentAt = 0;
        if (!active) _ = SendTypingSignalAsync(false);
    }

    partial void OnDraftTextChanged(string? value)
    {
        if (!_composerActive || string.IsNullOrEmpty(value) || Environment.TickCount64 - _typingSentAt < 4000) return;
        _typingSentAt = Environment.TickCount64;
        _ = SendTypingSignalAsync(true);
    }

    /// <summary>Tells the peer I am typing or stopped; with a ttl, "stopped" follows after that many seconds, without holding up the caller.</summary>
    public async Task SendTypingSignalAsync(bool typing, int ttlSeconds = 0)
    {
        if (IsGroup) return;
        try
        {
            await IMService.Shared.TypingStatusUpdateAsync(PeerId, typing ? "yes" : "no");
            if (typing && ttlSeconds > 0) _ = Task.Delay(ttlSeconds * 1000).ContinueWith(_ => SendTypingSignalAsync(false));
        }
        catch { }
    }

    async Task MarkReadAsync()
    {
        try { await IMService.Shared.MarkConversationMessageAsReadAsync(ConversationId); }
        catch { }
    }

    /// <summary>Keeps the composer's text as the conversation's draft.</summary>
    public async Task SaveDraft()
    {
        try { await IMService.Shared.SetConversationDraftAsync(ConversationId, IsEditing ? "" : DraftText ?? ""); }
        catch { }
    }

    /// <summary>Day separators and runs of one sender (avatar, name and tail on the run's ends).</summary>
    public void RecomputeDayLabels()
    {
        for (int i = 0; i < Messages.Count; i++)
        {
            var m = Messages[i];
            var prev = i > 0 ? Messages[i - 1] : null;
            var next = i + 1 < Messages.Count ? Messages[i + 1] : null;
            var day = UiHelper.DayLabelOf(m.SendTime);
            bool dayStart = prev is null || UiHelper.DayLabelOf(prev.SendTime) != day;
            bool runStart = dayStart || prev!.SenderId != m.SenderId || prev.IsSystem != m.IsSystem;
            bool runEnd = next is null || next.SenderId != m.SenderId || UiHelper.DayLabelOf(next.SendTime) != day || next.IsSystem != m.IsSystem;
            if (m.DayLabel == day && m.DayStart == dayStart && m.RunStart == runStart && m.RunEnd == runEnd) continue;
            m.DayLabel = day;
            m.DayStart = dayStart;
            m.RunStart = runStart;
            m.RunEnd = runEnd;
            m.Refresh();
        }
    }

    // ===== block =====

    [RelayCommand]
    private Task BlockPeerAsync() => SetBlockedAsync(true);

    [RelayCommand]
    private Task UnblockPeerAsync() => SetBlockedAsync(false);

    async Task SetBlockedAsync(bool block)
    {
        try
        {
            if (block) await IMService.Shared.AddBlackAsync(PeerId);
            else await IMService.Shared.RemoveBlackAsync(PeerId);
            PeerBlocked = block;
            Toast = Localization.Localize(block ? "blockedToast" : "unblockedToast");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _composerActive = false;
        var im = IMService.Shared;
        im.NewMessage -= OnNewMessage;
        im.MessageRevoked -= OnRevoked;
        im.ReadReceipts -= OnReadReceipts;
        im.Typing -= OnTyping;
        im.GroupsChanged -= OnGroupChanged;
        E2E.E2E.KeyChangedEvent -= OnKeyChanged;
    }
}
