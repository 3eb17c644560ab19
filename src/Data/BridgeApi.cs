/*
 * Wraps the shared bridge service's HTTP endpoints as static async calls, turning C# arguments
 * into JSON request bodies and JSON replies into records, classes, lists or dictionaries. Email
 * auth calls post directly and turn a reply's error into AuthException, which carries the server
 * code and retry delay. Feature calls go through FeatureAsync, which adds the token and userID to
 * each body, then through PostAsync, which throws Net.ApiException on any non-empty error field.
 * Replies are decoded leniently: a missing or malformed field becomes an empty string, an empty
 * list, a default object or a fixed fallback value. No state is kept between calls beyond the base
 * URL read from the environment.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace RenteZo.Data;

/// <summary>
/// BridgeApi —— RenteZo 原生功能。
/// 一律走共享服务 /bridge/*，
/// 三端共用同一套数据，不各自做成离线本地文件。
/// 鉴权全部靠 imToken。
/// </summary>
public static class BridgeApi
{
    // 忽略服务端新增字段，属性名不区分大小写
    private static readonly JsonSerializerOptions DecodeOpts =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Read again on every access, so a changed environment variable affects later calls, and every
    /// endpoint path below is appended directly to it.
    /// </summary>
    static string BaseUrl => Environment.GetEnvironmentVariable("RENTEZO_BRIDGE_URL") ?? "https://app.chatbridge.example/bridge";

    /// <summary>POST 到 /bridge/* ，返回原始 JSON 对象。</summary>
    private static async Task<JsonObject> PostAsync(string path, object body)
    {
        // Everything after the base URL is the caller's path, for example "/poll/get", so paths
        // must start with a slash.
        var json = await Net.PostJsonAsync(BaseUrl + path, body);
        // Any non-empty error string fails the call even if other fields came back, so callers
        // never see a half-successful reply; an absent or empty error passes.
        if (!string.IsNullOrEmpty((string?)json["error"])) throw new Net.ApiException((string)json["error"]!);
        // The whole object is returned, so each caller picks its own fields and defaults.
        return json;
    }

    /* ---------------- 邮箱认证 ---------------- */

    /// <summary>邮箱验证码登录/注册错误，带服务端 code + 限流秒数</summary>
    public sealed class AuthException(string code, string message, int retryAfter) : Exception(message)
    {
        /// <summary>
        /// The server's machine-readable code, or an empty string when the reply had none.
        /// </summary>
        public string Code { get; } = code;
        /// <summary>
        /// Seconds until another attempt is allowed, taken from retryAfter and 0 when the server
        /// sent none.
        /// </summary>
        public int RetryAfter { get; } = retryAfter;
    }

    /// <summary>邮箱认证结果：userId / imToken / chatToken / 是否已登录</summary>
    public sealed record EmailAuthResult(string UserId, string ImToken, string ChatToken, bool LoggedIn);

    /// <summary>
    /// Unlike PostAsync, this keeps code and retryAfter, so the email screens can show rate-limit
    /// waits.
    /// </summary>
    private static JsonObject ThrowIfAuthError(JsonObject d)
    {
        // The check is for a non-empty error only; a reply carrying a code but no error text
        // passes through unchanged.
        if (!string.IsNullOrEmpty((string?)d["error"]))
            throw new AuthException((string?)d["code"] ?? "", (string)d["error"]!, (int?)d["retryAfter"] ?? 0);
        // Returning the same object lets callers wrap the raw post in one expression.
        return d;
    }

    /// <summary>发送邮箱验证码；purpose: register / reset。返回验证码有效期 ttl（秒）。</summary>
    public static async Task<int> EmailSendCodeAsync(string email, string purpose)
    {
        var b = ThrowIfAuthError(await Net.PostJsonAsync(
            BaseUrl + "/auth/email/send",
            new { email = email.Trim().ToLowerInvariant(), purpose }));
        // Falls back to 600 seconds when the reply has no ttl.
        return (int?)b["ttl"] ?? 600;
    }

    /// <summary>
    /// Missing ids and tokens become empty strings, and a missing loggedIn counts as true, so an
    /// empty reply still yields a result that claims to be logged in.
    /// </summary>
    private static EmailAuthResult ParseEmailAuth(JsonObject d) => new(
        (string?)d["userID"] ?? "",
        (string?)d["imToken"] ?? "",
        (string?)d["chatToken"] ?? "",
        (bool?)d["loggedIn"] ?? true);

    /// <summary>邮箱注册（验证码 + MD5 密码 + 昵称）。</summary>
    public static async Task<EmailAuthResult> EmailRegisterAsync(string email, string code, string passwordMd5, string nickname)
    {
        // The password is sent under the key password as the caller's MD5 string, so hashing must
        // happen before this call.
        var b = ThrowIfAuthError(await Net.PostJsonAsync(
            BaseUrl + "/auth/email/register",
            new { email = email.Trim().ToLowerInvariant(), code, password = passwordMd5, nickname, platformID = 3 }));
        // Register, login and reset all share ParseEmailAuth, so their replies must use the same
        // field names.
        return ParseEmailAuth(b);
    }

    /// <summary>邮箱账号 + MD5 密码登录。</summary>
    public static async Task<EmailAuthResult> EmailLoginAsync(string email, string passwordMd5)
    {
        // Login sends no code, only the normalised address and the hashed password.
        var b = ThrowIfAuthError(await Net.PostJsonAsync(
            BaseUrl + "/auth/email/login",
            new { email = email.Trim().ToLowerInvariant(), password = passwordMd5, platformID = 3 }));
        // Errors were already thrown by ThrowIfAuthError, so parsing here sees only success
        // replies.
        return ParseEmailAuth(b);
    }

    /// <summary>邮箱重置密码（验证码 + MD5 新密码）。</summary>
    public static async Task<EmailAuthResult> EmailResetAsync(string email, string code, string passwordMd5)
    {
        // Reset needs the code obtained from EmailSendCodeAsync and returns the same result shape
        // as login.
        var b = ThrowIfAuthError(await Net.PostJsonAsync(
            BaseUrl + "/auth/email/reset",
            new { email = email.Trim().ToLowerInvariant(), code, password = passwordMd5, platformID = 3 }));
        // The reply is parsed like a login.
        return ParseEmailAuth(b);
    }

    /// <summary>
    /// Every feature endpoint goes through here, so all of them authenticate with the imToken and
    /// identify the caller by userID.
    /// </summary>
    private static Task<JsonObject> FeatureAsync(string path, string imToken, string userId, Dictionary<string, object?>? extra = null)
    {
        // token and userID are written first.
        var body = new Dictionary<string, object?> { ["token"] = imToken, ["userID"] = userId };
        // Extra entries are copied afterwards, so an extra key named token or userID would replace
        // the value set above.
        if (extra != null) foreach (var (k, v) in extra) body[k] = v;
        // Server-side errors surface as Net.ApiException from PostAsync.
        return PostAsync(path, body);
    }

    /// <summary>
    /// Shared lenient decoder for the typed reply shapes below.
    /// </summary>
    private static T? Decode<T>(JsonNode? node)
    {
        // A missing field gives default: null for classes.
        if (node == null) return default;
        // Any deserialization failure is swallowed and gives default too, so a shape mismatch
        // looks the same as an absent field to callers.
        try { return node.Deserialize<T>(DecodeOpts); } catch { return default; }
    }

    /// <summary>
    /// Guarantees a non-null list: a missing or undecodable array becomes an empty list.
    /// </summary>
    private static List<T> DecodeArray<T>(JsonNode? node) => Decode<List<T>>(node) ?? new List<T>();

    /* ---------------- 通话（/call/* —— ICE 由服务端下发） ---------------- */

    public sealed record IceServerDef(List<string> Urls, string? Username, string? Credential);
    /// <summary>
    /// WsUrl is always filled, either from the server or from a gateway address derived from
    /// BaseUrl in ParseCall.
    /// </summary>
    public sealed record CallToken(string RoomId, string LkToken, string WsUrl, List<IceServerDef> IceServers);

    /// <summary>1v1 邀请。</summary>
    public static async Task<CallToken> InviteAsync(string imToken, string userId)
        => ParseCall(await PostAsync("/call/invite", new { token = imToken, userID = userId }));

    /// <summary>
    /// Joins an existing room by roomID; the reply is parsed like an invite.
    /// </summary>
    public static async Task<CallToken> AcceptAsync(string imToken, string userId, string roomId)
        => ParseCall(await PostAsync("/call/accept", new { token = imToken, userID = userId, roomID = roomId }));

    /// <summary>
    /// Group calls send groupID instead of a room and share ParseCall.
    /// </summary>
    public static async Task<CallToken> GroupInviteAsync(string imToken, string userId, string groupId)
        => ParseCall(await PostAsync("/call/group-invite", new { token = imToken, userID = userId, groupID = groupId }));

    /// <summary>
    /// Shared by the three call endpoints to turn a reply into a CallToken.
    /// </summary>
    private static CallToken ParseCall(JsonObject d)
    {
        // Stays empty when the server sends no iceServers array.
        var servers = new List<IceServerDef>();
        // A non-array iceServers value is ignored rather than failing the call.
        if (d["iceServers"] is JsonArray arr)
        {
            // Each array element is one ICE server definition.
            foreach (var n in arr)
            {
                // Null array elements are skipped.
                if (n == null) continue;
                // urls 可能是字符串或数组
                List<string> urls;
                // An array such as ["a", null, ""] first becomes ["a", "", ""]; a plain string "x"
                // becomes ["x"]; any other shape gives an empty list.
                if (n["urls"] is JsonArray ua) urls = ua.Select(x => (string?)x ?? "").ToList();
                else if (n["urls"] is JsonValue) urls = new List<string> { (string?)n["urls"] ?? "" };
                else urls = new List<string>();
                // Empty strings are removed, so the example above ends as ["a"].
                urls = urls.Where(u => !string.IsNullOrEmpty(u)).ToList();
                // A server with no usable URL is dropped entirely, while username and credential
                // may stay null.
                if (urls.Count > 0)
                    servers.Add(new IceServerDef(urls, (string?)n["username"], (string?)n["credential"]));
            }
        }
        // RoomId and LkToken default to empty strings when absent.
        return new CallToken(
            RoomId: (string?)d["roomID"] ?? "",
            LkToken: (string?)d["lkToken"] ?? "",
            WsUrl: (string?)d["wsUrl"] ?? new Uri(new Uri(BaseUrl.Replace("http", "ws")), "/msg_gateway").ToString(),
            IceServers: servers);
    }

    /* ---------------- 链接预览（/link/preview） ---------------- */

    public sealed class LinkPreview
    {
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Image { get; set; } = "";
        public string SiteName { get; set; } = "";
    }

    /// <summary>
    /// Returns null when the reply has no preview or it cannot be decoded.
    /// </summary>
    public static async Task<LinkPreview?> LinkPreviewAsync(string imToken, string userId, string url)
    {
        // The URL to preview travels as an extra field beside the token.
        var j = await FeatureAsync("/link/preview", imToken, userId, new Dictionary<string, object?> { ["url"] = url });
        return Decode<LinkPreview>(j["preview"]);
    }

    /* ---------------- 朋友圈（/moments/*） ---------------- */

    public sealed class MomentLike
    {
        public string UserID { get; set; } = "";
        public string Nickname { get; set; } = "";
    }

    public sealed class MomentComment
    {
        /// <summary>
        /// The server's "_id" maps to Id; the other properties match by name, ignoring case.
        /// </summary>
        [JsonPropertyName("_id")] public string Id { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>
        /// A double holding the server's timestamp as sent; no unit conversion is done here.
        /// </summary>
        public double CreatedAt { get; set; }
    }

    public sealed class MomentPost
    {
        /// <summary>
        /// Mapped from "_id", and this is the value the like, comment and delete calls send as
        /// postID.
        /// </summary>
        [JsonPropertyName("_id")] public string Id { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Nickname { get; set; } = "";
        public string FaceURL { get; set; } = "";
        public string Content { get; set; } = "";
        public List<string> Images { get; set; } = new();
        public List<MomentLike> Likes { get; set; } = new();
        public List<MomentComment> Comments { get; set; } = new();
        public double CreatedAt { get; set; }
    }

    /// <summary>
    /// Returns one page of posts plus the server's hasMore flag, which is false when absent.
    /// </summary>
    public static async Task<(List<MomentPost> Posts, bool HasMore)> MomentsFeedAsync(
        string imToken, string userId, double? before = null)
    {
        // With no extra dictionary the request carries only token and userID.
        Dictionary<string, object?>? extra = null;
        // before is sent only when given, so the first page omits the field entirely.
        if (before.HasValue) extra = new() { ["before"] = before.Value };
        var j = await FeatureAsync("/moments/feed", imToken, userId, extra);
        // Undecodable posts produce an empty page rather than an exception.
        return (DecodeArray<MomentPost>(j["posts"]), (bool?)j["hasMore"] ?? false);
    }

    /// <summary>
    /// Content and images go in the body; the server's copy of the new post comes back.
    /// </summary>
    public static async Task<MomentPost> MomentsCreateAsync(string imToken, string userId, string content, List<string> images)
    {
        var j = await FeatureAsync("/moments/create", imToken, userId,
            new Dictionary<string, object?> { ["content"] = content, ["images"] = images });
        // A missing post gives an empty MomentPost with an empty Id, not null.
        return Decode<MomentPost>(j["post"]) ?? new MomentPost();
    }

    /// <summary>
    /// Returns the post as the server holds it after the like, so callers can replace their copy.
    /// </summary>
    public static async Task<MomentPost> MomentsLikeAsync(string imToken, string userId, string postId)
    {
        var j = await FeatureAsync("/moments/like", imToken, userId,
            new Dictionary<string, object?> { ["postID"] = postId });
        // Same fallback to an empty post as create.
        return Decode<MomentPost>(j["post"]) ?? new MomentPost();
    }

    /// <summary>
    /// The comment text and target postID go as extra fields.
    /// </summary>
    public static async Task<MomentPost> MomentsCommentAsync(string imToken, string userId, string postId, string text)
    {
        var j = await FeatureAsync("/moments/comment", imToken, userId,
            new Dictionary<string, object?> { ["postID"] = postId, ["text"] = text });
        // The updated post, including the new comment, is returned when the server sends it.
        return Decode<MomentPost>(j["post"]) ?? new MomentPost();
    }

    /// <summary>
    /// Returns no data; only an error reply makes it throw.
    /// </summary>
    public static Task MomentsDeleteAsync(string imToken, string userId, string postId)
        => FeatureAsync("/moments/delete", imToken, userId,
            new Dictionary<string, object?> { ["postID"] = postId });

    /* ---------------- 投票（/poll/*） ---------------- */

    public sealed class Poll
    {
        public string PollID { get; set; } = "";
        public string Question { get; set; } = "";
        public List<string> Options { get; set; } = new();
        /// <summary>
        /// Counts lines up by index with Options, as sent by the server.
        /// </summary>
        public List<int> Counts { get; set; } = new();
        public bool Multi { get; set; }
        public bool Anonymous { get; set; }
        public bool Closed { get; set; }
        public int TotalVoters { get; set; }
        /// <summary>
        /// Option indexes the caller has chosen, empty when none.
        /// </summary>
        public List<int> MyVote { get; set; } = new();
    }

    /// <summary>
    /// Returns the new poll's id, or an empty string when the reply omits it.
    /// </summary>
    public static async Task<string> PollCreateAsync(string imToken, string userId, string question, List<string> options, bool multi = false, bool anonymous = false)
    {
        // multi and anonymous default to false unless the caller sets them.
        var j = await FeatureAsync("/poll/create", imToken, userId,
            new Dictionary<string, object?> { ["question"] = question, ["options"] = options, ["multi"] = multi, ["anonymous"] = anonymous });
        // The id is what vote, close and get expect as pollId.
        return (string?)j["pollID"] ?? "";
    }

    /// <summary>
    /// optionIndexes are positions into Options, sent as given; the updated poll comes back.
    /// </summary>
    public static async Task<Poll> PollVoteAsync(string imToken, string userId, string pollId, List<int> optionIndexes)
    {
        var j = await FeatureAsync("/poll/vote", imToken, userId,
            new Dictionary<string, object?> { ["pollID"] = pollId, ["optionIndexes"] = optionIndexes });
        // Falls back to an empty Poll, never null.
        return Decode<Poll>(j["poll"]) ?? new Poll();
    }

    /// <summary>
    /// Closes the poll; no reply data is read.
    /// </summary>
    public static Task PollCloseAsync(string imToken, string userId, string pollId)
        => FeatureAsync("/poll/close", imToken, userId, new Dictionary<string, object?> { ["pollID"] = pollId });

    /// <summary>
    /// Fetches one poll's current state by id.
    /// </summary>
    public static async Task<Poll> PollGetAsync(string imToken, string userId, string pollId)
    {
        var j = await FeatureAsync("/poll/get", imToken, userId, new Dictionary<string, object?> { ["pollID"] = pollId });
        // Same empty-Poll fallback as voting.
        return Decode<Poll>(j["poll"]) ?? new Poll();
    }

    /* ---------------- 收藏（/star/*） ---------------- */

    public sealed class StarItem
    {
        /// <summary>
        /// The key that StarRemoveAsync uses to unstar a message.
        /// </summary>
        public string ClientMsgID { get; set; } = "";
        public string ConversationID { get; set; } = "";
        /// <summary>
        /// An integer content type passed through as the server reports it.
        /// </summary>
        public int ContentType { get; set; }
        public string SenderNickname { get; set; } = "";
        public string Snapshot { get; set; } = "";
        public double SendTime { get; set; }
        public double StarredAt { get; set; }
    }

    /// <summary>
    /// The caller's item dictionary is sent unchanged under the key message.
    /// </summary>
    public static Task StarAddAsync(string imToken, string userId, Dictionary<string, object?> item)
        => FeatureAsync("/star/add", imToken, userId, new Dictionary<string, object?> { ["message"] = item });

    /// <summary>
    /// Removal is by clientMsgID alone.
    /// </summary>
    public static Task StarRemoveAsync(string imToken, string userId, string clientMsgId)
        => FeatureAsync("/star/remove", imToken, userId, new Dictionary<string, object?> { ["clientMsgID"] = clientMsgId });

    /// <summary>
    /// Paged like the moments feed: before is sent only when given, but no hasMore flag is
    /// returned.
    /// </summary>
    public static async Task<List<StarItem>> StarListAsync(string imToken, string userId, double? before = null)
    {
        Dictionary<string, object?>? extra = null;
        if (before.HasValue) extra = new() { ["before"] = before.Value };
        var j = await FeatureAsync("/star/list", imToken, userId, extra);
        // An absent items array gives an empty list.
        return DecodeArray<StarItem>(j["items"]);
    }

    /* ---------------- 定时消息（/schedule/*） ---------------- */

    public sealed class ScheduleItem
    {
        /// <summary>
        /// Mapped from "_id"; pass this value to ScheduleCancelAsync.
        /// </summary>
        [JsonPropertyName("_id")] public string Id { get; set; } = "";
        public string RecvID { get; set; } = "";
        public string GroupID { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>
        /// The caller's sendAt double, stored and returned as is.
        /// </summary>
        public double SendAt { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// recvId and groupId are both always sent, even when one is empty; the reply's scheduleID
    /// comes back.
    /// </summary>
    public static async Task<string> ScheduleCreateAsync(string imToken, string userId, string recvId, string groupId, string text, double sendAt)
    {
        var j = await FeatureAsync("/schedule/create", imToken, userId,
            new Dictionary<string, object?> { ["recvID"] = recvId, ["groupID"] = groupId, ["text"] = text, ["sendAt"] = sendAt });
        // Empty when the server returns no scheduleID.
        return (string?)j["scheduleID"] ?? "";
    }

    /// <summary>
    /// Lists scheduled items with no paging parameter.
    /// </summary>
    public static async Task<List<ScheduleItem>> ScheduleListAsync(string imToken, string userId)
    {
        var j = await FeatureAsync("/schedule/list", imToken, userId);
        // Empty list on a missing or malformed items array.
        return DecodeArray<ScheduleItem>(j["items"]);
    }

    /// <summary>
    /// Cancels by the id returned from ScheduleCreateAsync.
    /// </summary>
    public static Task ScheduleCancelAsync(string imToken, string userId, string scheduleId)
        => FeatureAsync("/schedule/cancel", imToken, userId, new Dictionary<string, object?> { ["scheduleID"] = scheduleId });

    /* ---------------- 群目录（/directory/*） ---------------- */

    public sealed class DirectoryItem
    {
        public string GroupID { get; set; } = "";
        public string Name { get; set; } = "";
        public string FaceURL { get; set; } = "";
        public string Intro { get; set; } = "";
        public int MemberCount { get; set; }
    }

    /// <summary>
    /// q defaults to an empty string and is always sent, even when unused.
    /// </summary>
    public static async Task<List<DirectoryItem>> DirectoryListAsync(string imToken, string userId, string q = "")
    {
        var j = await FeatureAsync("/directory/list", imToken, userId, new Dictionary<string, object?> { ["q"] = q });
        // Undecodable entries give an empty list.
        return DecodeArray<DirectoryItem>(j["items"]);
    }

    /// <summary>
    /// intro is optional and sent as an empty string when omitted.
    /// </summary>
    public static Task DirectoryPublishAsync(string imToken, string userId, string groupId, string intro = "")
        => FeatureAsync("/directory/publish", imToken, userId, new Dictionary<string, object?> { ["groupID"] = groupId, ["intro"] = intro });

    /// <summary>
    /// Removes a group from the directory by groupID.
    /// </summary>
    public static Task DirectoryUnpublishAsync(string imToken, string userId, string groupId)
        => FeatureAsync("/directory/unpublish", imToken, userId, new Dictionary<string, object?> { ["groupID"] = groupId });

    /* ---------------- 群邀请链接（/invite/*） ---------------- */

    /// <summary>生成群邀请链接。</summary>
    public static async Task<string> InviteCreateAsync(string imToken, string userId, string groupId)
    {
        // Asks the server to create an invite link for the group.
        var j = await FeatureAsync("/invite/create", imToken, userId, new Dictionary<string, object?> { ["groupID"] = groupId });
        // Returns the link text, or an empty string when absent.
        return (string?)j["link"] ?? "";
    }

    /// <summary>
    /// Revocation is keyed only by groupID.
    /// </summary>
    public static Task InviteRevokeAsync(string imToken, string userId, string groupId)
        => FeatureAsync("/invite/revoke", imToken, userId, new Dictionary<string, object?> { ["groupID"] = groupId });

    /* ---------------- 群内机器人（/group/bots） ---------------- */

    public sealed record GroupBot(string BotID, bool InGroup);

    /// <summary>
    /// Lists bots with whether each is currently in the group.
    /// </summary>
    public static async Task<List<GroupBot>> GroupBotsAsync(string imToken, string userId, string groupId)
    {
        var j = await FeatureAsync("/group/bots", imToken, userId, new Dictionary<string, object?> { ["groupID"] = groupId });
        // Non-object entries are skipped; a missing botID becomes "" and a missing inGroup becomes
        // false.
        return j["bots"] is JsonArray a
            ? a.OfType<JsonObject>().Select(b => new GroupBot((string?)b["botID"] ?? "", (bool?)b["inGroup"] ?? false)).ToList()
            : new List<GroupBot>();
    }

    /// <summary>
    /// Enables or disables one bot and returns the full bot list after the change.
    /// </summary>
    public static async Task<List<GroupBot>> GroupBotSetAsync(string imToken, string userId, string groupId, string botId, bool enabled)
    {
        var j = await FeatureAsync("/group/bots/set", imToken, userId,
            new Dictionary<string, object?> { ["groupID"] = groupId, ["botID"] = botId, ["enabled"] = enabled });
        // Parsed exactly like GroupBotsAsync.
        return j["bots"] is JsonArray a
            ? a.OfType<JsonObject>().Select(b => new GroupBot((string?)b["botID"] ?? "", (bool?)b["inGroup"] ?? false)).ToList()
            : new List<GroupBot>();
    }

    /// <summary>二维码图 URL。</summary>
    public static string QrUrl(string data) => BaseUrl + "/qr?data=" + Uri.EscapeDataString(data);

    /* ---------------- 阅后即焚（/viewonce/burn） ---------------- */

    /// <summary>接收方确认已看过一次性消息。</summary>
    public static Task ViewOnceBurnAsync(string imToken, string userId, string conversationId, long seq)
        => FeatureAsync("/viewonce/burn", imToken, userId,
            new Dictionary<string, object?> { ["conversationID"] = conversationId, ["seq"] = seq });

    /* ---------------- AI 服务（/ai/*） ---------------- */

    /// <summary>一条对话消息（me=是否自己发出）供帮我回复/会话分析的上下文。</summary>
    public sealed record AiMsg(bool Me, string Name, string Text);

    /// <summary>
    /// Sends recent chat turns and returns reply suggestions.
    /// </summary>
    public static async Task<List<string>> AiSuggestAsync(string imToken, string userId, List<AiMsg> messages)
    {
        // Each AiMsg becomes a dictionary with lower-case keys me, name and text.
        var arr = messages.Select(m => (object?)new Dictionary<string, object?> { ["me"] = m.Me, ["name"] = m.Name, ["text"] = m.Text }).ToList();
        var j = await FeatureAsync("/ai/suggest", imToken, userId, new Dictionary<string, object?> { ["messages"] = arr });
        // Null suggestions become empty strings, and a missing array gives an empty list.
        return j["suggestions"] is JsonArray a ? a.Select(x => (string?)x ?? "").ToList() : new List<string>();
    }

    /// <summary>会话分析：摘要 / 要点 / 待办行动。</summary>
    public sealed class AiSummaryResult
    {
        public string Summary { get; set; } = "";
        public List<string> KeyPoints { get; set; } = new();
        public List<string> Actions { get; set; } = new();
    }

    /// <summary>
    /// Sends the same message shape as AiSuggestAsync.
    /// </summary>
    public static async Task<AiSummaryResult> AiSummaryAsync(string imToken, string userId, List<AiMsg> messages)
    {
        var arr = messages.Select(m => (object?)new Dictionary<string, object?> { ["me"] = m.Me, ["name"] = m.Name, ["text"] = m.Text }).ToList();
        var j = await FeatureAsync("/ai/summary", imToken, userId, new Dictionary<string, object?> { ["messages"] = arr });
        // An absent or malformed result gives an empty summary with empty lists.
        return Decode<AiSummaryResult>(j["result"]) ?? new AiSummaryResult();
    }

    /// <summary>翻译文本到目标语言。</summary>
    public static async Task<string> AiTranslateAsync(string imToken, string userId, string text, string to = "")
    {
        // to defaults to an empty string and is always sent.
        var j = await FeatureAsync("/ai/translate", imToken, userId, new Dictionary<string, object?> { ["text"] = text, ["to"] = to });
        // Returns "" when the reply has no text.
        return (string?)j["text"] ?? "";
    }

    /// <summary>语音转文字：url 为 RenteZo 对象键。</summary>
    public static async Task<string> AiTranscribeAsync(string imToken, string userId, string url)
    {
        // The url argument is sent unchanged under the key url.
        var j = await FeatureAsync("/ai/transcribe", imToken, userId, new Dictionary<string, object?> { ["url"] = url });
        // The transcript, or an empty string when absent.
        return (string?)j["text"] ?? "";
    }

    /* ---------------- 机器人按钮点击上报（/botclick） ---------------- */

    public static Task BotClickAsync(string imToken, string userId, string botId, string data)
        => FeatureAsync("/botclick", imToken, userId, new Dictionary<string, object?> { ["botID"] = botId, ["data"] = data });

    /* ---------------- 端到端加密密钥目录（/keys/publish|/keys/get） ---------------- */

    /// <summary>发布设备身份公钥。</summary>
    public static Task KeysPublishAsync(string imToken, string userId, string pubKey, string deviceId)
        => FeatureAsync("/keys/publish", imToken, userId, new Dictionary<string, object?> { ["pubKey"] = pubKey, ["deviceID"] = deviceId });

    /// <summary>拉取各对端的加密设备列表；无设备则回退旧单槽键。</summary>
    public static async Task<Dictionary<string, List<(string DeviceId, string PubKey)>>> KeysDevicesAsync(string imToken, string userId, List<string> userIds)
    {
        // Asks for keys for all requested users in one call.
        var j = await FeatureAsync("/keys/get", imToken, userId, new Dictionary<string, object?> { ["userIDs"] = userIds });
        // Newer replies use devices, with one array per user.
        var devices = j["devices"]?.AsObject();
        // The older keys map holds at most one key string per user.
        var keys = j["keys"]?.AsObject();   // 旧单槽兼容
        // Every requested userId gets an entry, even an empty list.
        var map = new Dictionary<string, List<(string, string)>>();
        // Iterating the requested ids rather than the reply means unrequested users in the reply
        // are ignored.
        foreach (var uid in userIds)
        {
            // Empty when the user has no usable key.
            var list = new List<(string, string)>();
            // For example [{deviceID: "d1", pubKey: "K1"}, {pubKey: ""}] gives [("d1", "K1")].
            if (devices?[uid] is JsonArray arr)
                foreach (var d in arr)
                {
                    // Entries with an empty or missing pubKey are dropped.
                    var k = (string?)d?["pubKey"] ?? "";
                    // A device entry without deviceID is labelled "legacy".
                    if (!string.IsNullOrEmpty(k)) list.Add(((string?)d?["deviceID"] ?? "legacy", k));
                }
            // The single-slot key is used only when no device entry was usable, so both sources
            // are never mixed.
            if (list.Count == 0 && keys?[uid] is JsonValue v)
            {
                // A null or empty single-slot value leaves the list empty.
                var k = (string?)v ?? "";
                // Such keys always carry the device id "legacy".
                if (!string.IsNullOrEmpty(k)) list.Add(("legacy", k));
            }
            // The result replaces any earlier entry when userIds contains duplicates.
            map[uid] = list;
        }
        return map;
    }

    /* ---------------- 在线状态 / 最近上线（/presence/*） ---------------- */

    /// <summary>打卡。</summary>
    public static Task PresenceBeatAsync(string imToken, string userId)
        => FeatureAsync("/presence/beat", imToken, userId);

    /// <summary>批量取最近上线时间(ms)。</summary>
    public static async Task<Dictionary<string, long>> PresenceGetAsync(string imToken, string userId, List<string> userIds)
    {
        // Requests last-seen times for many users at once.
        var j = await FeatureAsync("/presence/get", imToken, userId, new Dictionary<string, object?> { ["userIDs"] = userIds });
        // Only users returned by the server appear in the map.
        var map = new Dictionary<string, long>();
        // A missing or non-object lastSeen yields an empty map.
        if (j["lastSeen"] is JsonObject obj)
            foreach (var (k, v) in obj)
                map[k] = (long?)v ?? 0;
        return map;
    }

    /* ---------------- 推送登记（/push/register） ---------------- */

    /// <summary>把推送通道登记到桥。</summary>
    public static Task PushRegisterAsync(string imToken, string userId, string deviceToken, string platform)
        => FeatureAsync("/push/register", imToken, userId, new Dictionary<string, object?> { ["deviceToken"] = deviceToken, ["platform"] = platform });

    /* ---------------- 举报（/report） ---------------- */

    /// <summary>举报用户/群/消息。</summary>
    public static Task ReportAsync(string imToken, string userId, string category, string note = "",
        string targetUserId = "", string groupId = "", string msgId = "", string msgSnapshot = "")
        => FeatureAsync("/report", imToken, userId, new Dictionary<string, object?>
        {
            ["targetUserID"] = targetUserId,
            ["groupID"] = groupId,
            ["msgID"] = msgId,
            ["msgSnapshot"] = msgSnapshot,
            ["category"] = category,
            ["note"] = note,
        });

    /* ---------------- 注销账号（/account/delete） ---------------- */

    /// <summary>注销账号。</summary>
    public static Task DeleteAccountAsync(string imToken, string userId)
        => FeatureAsync("/account/delete", imToken, userId);

    /* ---------------- 隐私开关（/privacy/set） ---------------- */

    public sealed class Privacy
    {
        /// <summary>
        /// All three switches default to true when the server omits them.
        /// </summary>
        public bool ShowOnline { get; set; } = true;
        public bool ShowAvatar { get; set; } = true;
        public bool ShowPhone { get; set; } = true;
    }

    /// <summary>设置隐私开关（showOnline/showAvatar/showPhone），返回服务端的全量。</summary>
    public static async Task<Privacy> PrivacySetAsync(string imToken, string userId, Dictionary<string, bool> patch)
    {
        // Patch keys are sent as top-level body fields beside token and userID, for example
        // {showOnline: false}.
        var j = await FeatureAsync("/privacy/set", imToken, userId, patch.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));
        // The server's full settings come back; a missing object gives all-true defaults.
        return Decode<Privacy>(j["privacy"]) ?? new Privacy();
    }

    /* ---------------- 崩溃上报（/crash/report） ---------------- */

    /// <summary>客户端异常上报。自身失败绝不再抛（避免自递归）。</summary>
    public static async Task CrashReportAsync(string platform, string version, string userId, string error, string stack, string extra = "")
    {
        // Unlike other calls, this neither checks the error field nor lets exceptions escape.
        try
        {
            // Posts directly rather than through PostAsync and needs no imToken; the reply is
            // discarded.
            await Net.PostJsonAsync(BaseUrl + "/crash/report",
                new { platform, version, userId, error, stack, extra });
        }
        catch { /* 上报本身失败不再记录，避免自递归 */ }
    }
}
