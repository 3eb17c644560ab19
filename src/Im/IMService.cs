namespace RenteZo.Im;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenteZo.Data;

// What crosses the native boundary (the OpenIM SDK's C export layer, v3):
// - Listener events (ListenerCallback eventId, data): 0 connecting, 1 connect success, 2 connect failed
//   {errCode,errMsg}, 3 kicked offline, 4 token expired, 57 token invalid; 5-15 group events (group or
//   member JSON, each with groupID); 16-19 friend application added/deleted/accepted/rejected; 20-22
//   friend added/deleted/changed; 23-24 black added/deleted; 29 new conversations, 30 conversations
//   changed (JSON arrays); 31 total unread (a number); 32 new message, 39 offline message, 56 online-only
//   message (one message JSON); 41/42 new/offline messages (array); 33/34 read receipts (array); 35 message
//   revoked {clientMsgID, revokerID, seq, sessionType...}; 40 message deleted; 43 self info updated;
//   44 user status {userID,status,platformIDs}; 55 input status {conversationID,userID,platformIDs}.
// - Calls: CbSISS(operationID, errCode, errMsg, data), once per call; send_message's CbSISSI also reports
//   progress (errCode 0, empty data) before the final call, which carries the sent message.
// - Message JSON: clientMsgID, serverMsgID, sendID, recvID, groupID, senderNickname, senderFaceUrl,
//   sessionType (1 single, 3 group), contentType (101 text textElem{content}, 102 image
//   pictureElem{sourcePicture{url,width,height,size,type},bigPicture,snapshotPicture}, 103 sound
//   soundElem{sourceUrl,duration,dataSize}, 104 video videoElem{videoUrl,duration,snapshotUrl}, 105 file
//   fileElem{sourceUrl,fileName,fileSize}, 107 merger, 110 custom customElem{data,extension,description},
//   2101 revoked (notificationElem{detail}), 113 typing typingElem{msgTips}, 114 quote quoteElem{text,quoteMessage}), sendTime (ms),
//   seq, status (1 sending, 2 ok, 3 failed), isRead.
// - Conversation JSON: conversationID ("si_<a>_<b>" with the two user ids sorted, "sg_<groupID>"),
//   conversationType, userID, groupID, showName, faceURL, latestMsg (a message JSON as a string),
//   latestMsgSendTime, unreadCount, draftText, isPinned, recvMsgOpt (0 notify, 2 silent).

/// <summary>Listener callback of init_sdk and the set_*_listener imports.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ListenerCallback(int eventId, IntPtr data);

/// <summary>Result callback of every asynchronous SDK call.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void CbSISS(IntPtr operationId, int errCode, IntPtr errMsg, IntPtr data);

/// <summary>Result callback of send_message: progress calls come before the final one.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void CbSISSI(IntPtr operationId, int errCode, IntPtr errMsg, IntPtr data, int progress);

/// <summary>
/// Connection state. Error means the server refused the token (expired or invalid): the session is
/// over. Failed is a passing connection failure; the SDK retries by itself.
/// </summary>
public enum ConnState { Disconnected, Connecting, Connected, Failed, Kicked, Error }

/// <summary>A failed SDK call: the SDK's errCode and errMsg.</summary>
public sealed class IMException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>
/// The app's one way into the native IM SDK (libopenimsdk.dll). Every call gets its own operation id;
/// one callback completes the matching task. Events are raised on the SDK's thread.
/// </summary>
public sealed class IMService
{
    public static IMService Shared { get; } = new();

    // Native code keeps these pointers for the life of the process.
    private static readonly ListenerCallback s_listener = OnListenerEvent;
    private static readonly CbSISS s_callback = OnCallResult;
    private static readonly CbSISSI s_sendCallback = OnSendResult;

    // operationId -> the call's task (and, for send_message, where its progress goes).
    private static readonly ConcurrentDictionary<string, (TaskCompletionSource<string> Tcs, IProgress<int>? Progress)> s_pending = new();

    private readonly object _initGate = new();
    private bool _inited;

    private IMService() { }

    /// <summary>The signed-in user's id, "" when signed out.</summary>
    public string UserId { get; private set; } = "";

    public ConnState State { get; private set; } = ConnState.Disconnected;

    // ----- events (raised on the SDK's thread) -----
    public event Action<ConnState>? ConnStateChanged;
    /// <summary>A received message (or one EmitLocal inserts), as the SDK's message JSON.</summary>
    public event Action<JsonObject>? NewMessage;
    /// <summary>New or changed conversations (conversation JSON items).</summary>
    public event Action<JsonArray>? ConversationsChanged;
    /// <summary>A message was revoked: {clientMsgID, revokerID, seq, sessionType, ...}.</summary>
    public event Action<JsonObject>? MessageRevoked;
    /// <summary>Read receipts: items {userID, groupID, msgIDList, sessionType, readTime}.</summary>
    public event Action<JsonArray>? ReadReceipts;
    /// <summary>Someone is typing: (userID, msgTip); an empty or "no" tip means stopped.</summary>
    public event Action<string, string>? Typing;
    /// <summary>A friend was added, deleted or changed (friend JSON).</summary>
    public event Action<JsonObject>? FriendsChanged;
    /// <summary>A friend application was added, deleted, accepted or rejected (application JSON).</summary>
    public event Action<JsonObject>? FriendApplicationsChanged;
    /// <summary>A joined group, its info or its members changed (JSON carrying groupID).</summary>
    public event Action<JsonObject>? GroupsChanged;

    // ===== plumbing =====

    private static string NewOp() => Guid.NewGuid().ToString("N");

    private static Task<string> Call(Action<CbSISS, string> start, IProgress<int>? progress = null)
    {
        var op = NewOp();
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        s_pending[op] = (tcs, progress);
        try { start(s_callback, op); }
        catch (Exception e)
        {
            s_pending.TryRemove(op, out _);
            tcs.TrySetException(e);
        }
        return tcs.Task;
    }

    private static async Task<JsonArray> CallArray(Action<CbSISS, string> start) => ParseArray(await Call(start));

    private static async Task<JsonObject?> CallObject(Action<CbSISS, string> start) => ParseObject(await Call(start));

    private static void OnCallResult(IntPtr operationId, int errCode, IntPtr errMsg, IntPtr data) =>
        OnSendResult(operationId, errCode, errMsg, data, -1);

    private static void OnSendResult(IntPtr operationId, int errCode, IntPtr errMsg, IntPtr data, int progress)
    {
        try
        {
            // The native side frees these strings once the callback returns.
            string op = OpenIMInterop.Utf8FromNative(operationId);
            string msg = OpenIMInterop.Utf8FromNative(errMsg);
            string payload = OpenIMInterop.Utf8FromNative(data);
            if (!s_pending.TryGetValue(op, out var call)) return;
            // A progress report of send_message carries no data; only the error or the sent message completes the call.
            if (progress >= 0 && errCode == 0 && payload.Length == 0)
            {
                call.Progress?.Report(progress);
                return;
            }
            s_pending.TryRemove(op, out _);
            if (errCode != 0) call.Tcs.TrySetException(new IMException(errCode, msg));
            else call.Tcs.TrySetResult(payload);
        }
        catch { }
    }

    private static void OnListenerEvent(int eventId, IntPtr data)
    {
        try { Shared.Dispatch(eventId, OpenIMInterop.Utf8FromNative(data)); }
        catch { }
    }

    private void Dispatch(int eventId, string data)
    {
        switch (eventId)
        {
            case 0: SetState(ConnState.Connecting); break;
            case 1: SetState(ConnState.Connected); break;
            case 2: SetState(ConnState.Failed); break;
            case 3: SetState(ConnState.Kicked); break;
            case 4 or 57: SetState(ConnState.Error); break;
            case >= 5 and <= 15: GroupsChanged?.Invoke(ParseObject(data) ?? new JsonObject()); break;
            case >= 16 and <= 19: FriendApplicationsChanged?.Invoke(ParseObject(data) ?? new JsonObject()); break;
            case >= 20 and <= 22: FriendsChanged?.Invoke(ParseObject(data) ?? new JsonObject()); break;
            case 29 or 30: ConversationsChanged?.Invoke(ParseArray(data)); break;
            case 32 or 39 or 56: if (ParseObject(data) is { } m) OnMessage(m); break;
            case 41 or 42: foreach (var o in ParseArray(data).OfType<JsonObject>()) OnMessage(o); break;
            case 33 or 34: ReadReceipts?.Invoke(ParseArray(data)); break;
            case 35: if (ParseObject(data) is { } r) MessageRevoked?.Invoke(r); break;
            case 55:
                if (ParseObject(data) is { } inp)
                    Typing?.Invoke((string?)inp["userID"] ?? "", inp["platformIDs"] is JsonArray { Count: > 0 } ? "yes" : "no");
                break;
        }
    }

    private void OnMessage(JsonObject m)
    {
        // Typing notices travel as messages of type 113; they are not chat messages.
        if ((int?)m["contentType"] == 113)
        {
            Typing?.Invoke((string?)m["sendID"] ?? "", (string?)m["typingElem"]?["msgTips"] ?? "");
            return;
        }
        NewMessage?.Invoke(m);
    }

    private void SetState(ConnState s)
    {
        State = s;
        ConnStateChanged?.Invoke(s);
    }

    private static JsonArray ParseArray(string s)
    {
        try { return JsonNode.Parse(s) as JsonArray ?? new JsonArray(); }
        catch { return new JsonArray(); }
    }

    private static JsonObject? ParseObject(string s)
    {
        try { return JsonNode.Parse(s) as JsonObject; }
        catch { return null; }
    }

    private static string Ids(IEnumerable<string> ids) => new JsonArray(ids.Select(i => (JsonNode?)i).ToArray()).ToJsonString();

    // ===== sign-in =====

    /// <summary>Runs init_sdk (once) with the config from the settings and registers the listeners.</summary>
    private void EnsureInit()
    {
        lock (_initGate)
        {
            if (_inited) return;
            string dir = Path.Combine(ApplicationDataCompat.LocalFolderPath, "openim");
            Directory.CreateDirectory(dir);
            var config = new JsonObject
            {
                ["platformID"] = 3,
                ["apiAddr"] = Net.ImApiUrl,
                ["wsAddr"] = WsAddrOf(Net.ImApiUrl),
                ["dataDir"] = dir,
                ["logFilePath"] = dir,
                ["logLevel"] = 3,
                ["isLogStandardOutput"] = false,
            };
            if (!OpenIMInterop.init_sdk(s_listener, NewOp(), config.ToJsonString()))
                throw new IMException(-1, "init_sdk failed");
            OpenIMInterop.set_conversation_listener(s_listener);
            OpenIMInterop.set_advanced_msg_listener(s_listener);
            OpenIMInterop.set_batch_msg_listener(s_listener);
            OpenIMInterop.set_user_listener(s_listener);
            OpenIMInterop.set_friend_listener(s_listener);
            OpenIMInterop.set_group_listener(s_listener);
            OpenIMInterop.set_custom_business_listener(s_listener);
            _inited = true;
        }
    }

    /// <summary>The message gateway beside the REST API: http(s)://host/api -> ws(s)://host/msg_gateway.</summary>
    private static string WsAddrOf(string api)
    {
        var b = new UriBuilder(api);
        b.Scheme = b.Scheme == "https" ? "wss" : "ws";
        string path = b.Path.TrimEnd('/');
        b.Path = (path.EndsWith("/api") ? path[..^4] : path) + "/msg_gateway";
        return b.Uri.ToString();
    }

    /// <summary>Signs in; false when the SDK refuses (the message is not shown to the user).</summary>
    public async Task<bool> LoginAsync(string userId, string imToken)
    {
        try
        {
            EnsureInit();
            // 3 = logged in: the same user is already signed in; another user is signed out first.
            if (OpenIMInterop.get_login_status(NewOp()) == 3)
            {
                if (OpenIMInterop.Utf8FromNative(OpenIMInterop.get_login_user()) == userId) { UserId = userId; return true; }
                await Call((cb, op) => OpenIMInterop.logout(cb, op));
            }
            await Call((cb, op) => OpenIMInterop.login(cb, op, userId, imToken));
            UserId = userId;
            return true;
        }
        catch (IMException) { return false; }
    }

    public async Task LogoutAsync()
    {
        if (!_inited) return;
        await Call((cb, op) => OpenIMInterop.logout(cb, op));
        UserId = "";
        SetState(ConnState.Disconnected);
    }

    // ===== messages =====

    /// <summary>Raises NewMessage for a message that did not come from the SDK (e.g. one just sent).</summary>
    public void EmitLocal(JsonObject msg) => NewMessage?.Invoke(msg);

    public string CreateTextMessage(string text) => OpenIMInterop.Utf8FromNative(OpenIMInterop.create_text_message(NewOp(), text));

    public string CreateCustomMessage(string data, string extension, string description) =>
        OpenIMInterop.Utf8FromNative(OpenIMInterop.create_custom_message(NewOp(), data, extension, description));

    /// <summary>A reply quoting <paramref name="quotedMessageJson"/> (the quoted message's JSON).</summary>
    public string CreateQuoteMessage(string text, string quotedMessageJson) =>
        OpenIMInterop.Utf8FromNative(OpenIMInterop.create_quote_message(NewOp(), text, quotedMessageJson));

    public string CreateSoundMessage(string fullPath, long durationMs) =>
        OpenIMInterop.Utf8FromNative(OpenIMInterop.create_sound_message_from_full_path(NewOp(), fullPath, durationMs));

    public string CreateVideoMessage(string fullPath, string videoType, long durationMs, string snapshotPath) =>
        OpenIMInterop.Utf8FromNative(OpenIMInterop.create_video_message_from_full_path(NewOp(), fullPath, videoType, durationMs, snapshotPath));

    /// <summary>An image already uploaded to <paramref name="url"/>; the same picture serves all three sizes.</summary>
    public string CreateImageMessageByUrl(string url, string sourcePath = "", int width = 0, int height = 0, long size = 0, string type = "")
    {
        string pic = new JsonObject
        {
            ["uuid"] = Guid.NewGuid().ToString("N"), ["type"] = type, ["size"] = size,
            ["width"] = width, ["height"] = height, ["url"] = url,
        }.ToJsonString();
        return OpenIMInterop.Utf8FromNative(OpenIMInterop.create_image_message_by_url(NewOp(), sourcePath, pic, pic, pic));
    }

    /// <summary>A file already uploaded to <paramref name="url"/>.</summary>
    public string CreateFileMessageByUrl(string url, string fileName, long fileSize, string filePath = "", string fileType = "")
    {
        string info = new JsonObject
        {
            ["filePath"] = filePath, ["uuid"] = Guid.NewGuid().ToString("N"), ["sourceUrl"] = url,
            ["fileName"] = fileName, ["fileSize"] = fileSize, ["fileType"] = fileType,
        }.ToJsonString();
        return OpenIMInterop.Utf8FromNative(OpenIMInterop.create_file_message_by_url(NewOp(), info));
    }

    /// <summary>A copy of an existing message (its JSON) ready to send elsewhere.</summary>
    public string CreateForwardMessage(string messageJson) =>
        OpenIMInterop.Utf8FromNative(OpenIMInterop.create_forward_message(NewOp(), messageJson));

    /// <summary>
    /// Sends a message built by a Create* call to a user (recvId) or a group (groupId). Never throws
    /// for an SDK failure: code 0 with data = the sent message JSON, or the SDK's code and message.
    /// </summary>
    public async Task<(int code, string msg, string data)> SendMessageAsync(string msgJson, string recvId, string groupId,
        string? offlinePushInfo, IProgress<int>? progress = null)
    {
        try
        {
            return (0, "", await Call((_, op) => OpenIMInterop.send_message(s_sendCallback, op, msgJson, recvId ?? "", groupId ?? "",
                offlinePushInfo ?? "{}", 0), progress));
        }
        catch (Exception e) { return (e is IMException im ? im.Code : -1, e.Message, ""); }
    }

    public Task RevokeMessageAsync(string conversationId, string clientMsgId) =>
        Call((cb, op) => OpenIMInterop.revoke_message(cb, op, conversationId, clientMsgId));

    public Task DeleteMessageAsync(string conversationId, string clientMsgId) =>
        Call((cb, op) => OpenIMInterop.delete_message(cb, op, conversationId, clientMsgId));

    public Task MarkConversationMessageAsReadAsync(string conversationId) =>
        Call((cb, op) => OpenIMInterop.mark_conversation_message_as_read(cb, op, conversationId));

    /// <summary>Tells <paramref name="recvId"/> that the user is typing ("yes") or stopped ("no").</summary>
    public Task TypingStatusUpdateAsync(string recvId, string msgTip) =>
        Call((cb, op) => OpenIMInterop.typing_status_update(cb, op, recvId, msgTip));

    /// <summary>
    /// One page of history older than <paramref name="startClientMsgId"/> ("" = the newest):
    /// {messageList (oldest first), isEnd}.
    /// </summary>
    public async Task<JsonObject> GetHistoryMessagesAsync(string conversationId, string startClientMsgId, int count)
    {
        var req = new JsonObject
        {
            ["conversationID"] = conversationId, ["startClientMsgID"] = startClientMsgId ?? "",
            ["count"] = count, ["viewType"] = 0,
        };
        return await CallObject((cb, op) => OpenIMInterop.get_advanced_history_message_list(cb, op, req.ToJsonString()))
            ?? new JsonObject { ["messageList"] = new JsonArray(), ["isEnd"] = true };
    }

    /// <summary>
    /// Local search by keyword ("" = none) and content types: the SDK's searchResultItems, one per
    /// conversation, each with its messageList (see Protocol.MatchedContentInfoOf).
    /// </summary>
    public async Task<JsonArray> SearchLocalMessagesAsync(string conversationId, string keyword, int count, IEnumerable<int> messageTypes)
    {
        var req = new JsonObject
        {
            ["conversationID"] = conversationId ?? "",
            ["keywordList"] = string.IsNullOrEmpty(keyword) ? new JsonArray() : new JsonArray(keyword),
            ["keywordListMatchType"] = 0,
            ["senderUserIDList"] = new JsonArray(),
            ["messageTypeList"] = new JsonArray((messageTypes ?? Array.Empty<int>()).Select(t => (JsonNode?)t).ToArray()),
            ["searchTimePosition"] = 0,
            ["searchTimePeriod"] = 0,
            ["pageIndex"] = 1,
            ["count"] = count,
        };
        var res = await CallObject((cb, op) => OpenIMInterop.search_local_messages(cb, op, req.ToJsonString()));
        return res?["searchResultItems"] as JsonArray ?? new JsonArray();
    }

    // ===== conversations =====

    public Task<JsonArray> GetAllConversationListAsync() =>
        CallArray((cb, op) => OpenIMInterop.get_all_conversation_list(cb, op));

    /// <summary>Changes the fields given in <paramref name="req"/> (isPinned, recvMsgOpt, ex ...).</summary>
    public Task SetConversationAsync(string conversationId, JsonObject req) =>
        Call((cb, op) => OpenIMInterop.set_conversation(cb, op, conversationId, req.ToJsonString()));

    public Task PinConversationAsync(string conversationId, bool pinned) =>
        SetConversationAsync(conversationId, new JsonObject { ["isPinned"] = pinned });

    /// <summary>Muted = recvMsgOpt 2 (received without notification); unmuted = 0.</summary>
    public Task MuteConversationAsync(string conversationId, bool muted) =>
        SetConversationAsync(conversationId, new JsonObject { ["recvMsgOpt"] = muted ? 2 : 0 });

    public Task SetConversationDraftAsync(string conversationId, string draftText) =>
        Call((cb, op) => OpenIMInterop.set_conversation_draft(cb, op, conversationId, draftText ?? ""));

    public Task HideConversationAsync(string conversationId) =>
        Call((cb, op) => OpenIMInterop.hide_conversation(cb, op, conversationId));

    public Task DeleteConversationAndMessagesAsync(string conversationId) =>
        Call((cb, op) => OpenIMInterop.delete_conversation_and_delete_all_msg(cb, op, conversationId));

    // ===== users =====

    public Task<JsonObject?> GetSelfUserInfoAsync() =>
        CallObject((cb, op) => OpenIMInterop.get_self_user_info(cb, op));

    public Task<JsonArray> GetUsersInfoAsync(IEnumerable<string> userIds) =>
        CallArray((cb, op) => OpenIMInterop.get_users_info(cb, op, Ids(userIds)));

    /// <summary>Subscribes and returns the current status of each: {userID, status (1 online), platformIDs}.</summary>
    public Task<JsonArray> SubscribeUsersStatusAsync(IEnumerable<string> userIds) =>
        CallArray((cb, op) => OpenIMInterop.subscribe_users_status(cb, op, Ids(userIds)));

    /// <summary>Changes the own nickname and/or avatar; a null value stays as it is.</summary>
    public Task SetSelfInfoAsync(string? nickname, string? faceUrl)
    {
        var req = new JsonObject();
        if (nickname != null) req["nickname"] = nickname;
        if (faceUrl != null) req["faceURL"] = faceUrl;
        return Call((cb, op) => OpenIMInterop.set_self_info(cb, op, req.ToJsonString()));
    }

    // ===== friends =====

    public Task<JsonArray> GetFriendListAsync(bool filterBlack = false) =>
        CallArray((cb, op) => OpenIMInterop.get_friend_list(cb, op, filterBlack ? 1 : 0));

    public Task AddFriendAsync(string userId, string reqMsg = "") =>
        Call((cb, op) => OpenIMInterop.add_friend(cb, op,
            new JsonObject { ["toUserID"] = userId, ["reqMsg"] = reqMsg ?? "", ["ex"] = "" }.ToJsonString()));

    public Task DeleteFriendAsync(string userId) =>
        Call((cb, op) => OpenIMInterop.delete_friend(cb, op, userId));

    /// <summary>Applications sent to the user: {fromUserID, fromNickname, fromFaceURL, reqMsg, handleResult (0 pending), createTime ...}.</summary>
    public Task<JsonArray> GetFriendApplicationListAsRecipientAsync() =>
        CallArray((cb, op) => OpenIMInterop.get_friend_application_list_as_recipient(cb, op,
            new JsonObject { ["handleResults"] = new JsonArray(), ["offset"] = 0, ["count"] = 200 }.ToJsonString()));

    public Task AcceptFriendApplicationAsync(string userId, string handleMsg = "") =>
        Call((cb, op) => OpenIMInterop.accept_friend_application(cb, op,
            new JsonObject { ["toUserID"] = userId, ["handleMsg"] = handleMsg ?? "" }.ToJsonString()));

    public Task RefuseFriendApplicationAsync(string userId, string handleMsg = "") =>
        Call((cb, op) => OpenIMInterop.refuse_friend_application(cb, op,
            new JsonObject { ["toUserID"] = userId, ["handleMsg"] = handleMsg ?? "" }.ToJsonString()));

    public Task AddBlackAsync(string userId) =>
        Call((cb, op) => OpenIMInterop.add_black(cb, op, userId, ""));

    public Task RemoveBlackAsync(string userId) =>
        Call((cb, op) => OpenIMInterop.remove_black(cb, op, userId));

    /// <summary>Blocked users: {ownerUserID, blockUserID, nickname, faceURL, createTime ...}.</summary>
    public Task<JsonArray> GetBlackListAsync() =>
        CallArray((cb, op) => OpenIMInterop.get_black_list(cb, op));

    // ===== groups =====

    /// <summary>Creates a group owned by the user with the given members; returns the group info JSON.</summary>
    public async Task<JsonObject> CreateGroupAsync(string name, IEnumerable<string> memberIds, string faceUrl = "")
    {
        var req = new JsonObject
        {
            ["memberUserIDs"] = new JsonArray(memberIds.Select(i => (JsonNode?)i).ToArray()),
            ["adminUserIDs"] = new JsonArray(),
            ["ownerUserID"] = UserId,
            ["groupInfo"] = new JsonObject { ["groupName"] = name, ["groupType"] = 2, ["faceURL"] = faceUrl ?? "" },
        };
        return await CallObject((cb, op) => OpenIMInterop.create_group(cb, op, req.ToJsonString())) ?? new JsonObject();
    }

    /// <summary>Asks to join (joinSource 3 = found by search).</summary>
    public Task JoinGroupAsync(string groupId, string reqMsg = "", int joinSource = 3) =>
        Call((cb, op) => OpenIMInterop.join_group(cb, op, groupId, reqMsg ?? "", joinSource));

    public Task QuitGroupAsync(string groupId) =>
        Call((cb, op) => OpenIMInterop.quit_group(cb, op, groupId));

    public Task DismissGroupAsync(string groupId) =>
        Call((cb, op) => OpenIMInterop.dismiss_group(cb, op, groupId));

    /// <summary>Groups the user is in: {groupID, groupName, faceURL, ownerUserID, memberCount, status, notification, ex ...}.</summary>
    public Task<JsonArray> GetJoinedGroupsAsync() =>
        CallArray((cb, op) => OpenIMInterop.get_joined_group_list(cb, op));

    public Task<JsonArray> GetGroupsInfoAsync(IEnumerable<string> groupIds) =>
        CallArray((cb, op) => OpenIMInterop.get_specified_groups_info(cb, op, Ids(groupIds)));

    /// <summary>All members (filter 0): {groupID, userID, nickname, faceURL, roleLevel (100 owner, 60 admin, 20 member), muteEndTime}.</summary>
    public Task<JsonArray> GetGroupMemberListAsync(string groupId, int offset, int count) =>
        CallArray((cb, op) => OpenIMInterop.get_group_member_list(cb, op, groupId, 0, offset, count));

    private Task SetGroupInfoAsync(string groupId, string field, string value) =>
        Call((cb, op) => OpenIMInterop.set_group_info(cb, op,
            new JsonObject { ["groupID"] = groupId, [field] = value }.ToJsonString()));

    public Task SetGroupNameAsync(string groupId, string name) => SetGroupInfoAsync(groupId, "groupName", name);

    public Task SetGroupAnnouncementAsync(string groupId, string text) => SetGroupInfoAsync(groupId, "notification", text);

    public Task SetGroupExAsync(string groupId, string ex) => SetGroupInfoAsync(groupId, "ex", ex);

    /// <summary>Mutes or unmutes the whole group (group status 3 while muted).</summary>
    public Task MuteGroupAsync(string groupId, bool mute) =>
        Call((cb, op) => OpenIMInterop.change_group_mute(cb, op, groupId, mute ? 1 : 0));

    /// <summary>Mutes a member for <paramref name="seconds"/>; 0 unmutes.</summary>
    public Task MuteGroupMemberAsync(string groupId, string userId, int seconds) =>
        Call((cb, op) => OpenIMInterop.change_group_member_mute(cb, op, groupId, userId, seconds));

    public Task SetGroupMemberRoleAsync(string groupId, string userId, int roleLevel) =>
        Call((cb, op) => OpenIMInterop.set_group_member_info(cb, op,
            new JsonObject { ["groupID"] = groupId, ["userID"] = userId, ["roleLevel"] = roleLevel }.ToJsonString()));

    public Task SetGroupAdminAsync(string groupId, string userId, bool admin) =>
        SetGroupMemberRoleAsync(groupId, userId, admin ? 60 : 20);

    public Task TransferGroupOwnerAsync(string groupId, string newOwnerUserId) =>
        Call((cb, op) => OpenIMInterop.transfer_group_owner(cb, op, groupId, newOwnerUserId));

    public Task KickGroupMemberAsync(string groupId, string userId) =>
        Call((cb, op) => OpenIMInterop.kick_group_member(cb, op, groupId, "", Ids([userId])));

    public Task InviteToGroupAsync(string groupId, IEnumerable<string> userIds) =>
        Call((cb, op) => OpenIMInterop.invite_user_to_group(cb, op, groupId, "", Ids(userIds)));
}
