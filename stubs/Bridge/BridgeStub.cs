// Stand-in (not the real service) for the RenteZo bridge (/bridge/*), the IM REST object storage (/api/object/*),
// the uploaded objects (/objects/*) and the update manifest (/downloads/windows.json). All state is in memory.
// Directory entries carry what a publish request gives (the stand-in cannot see the IM server's groups), the AI
// endpoints compute plain answers from the messages they are given, and call tokens are LiveKit-style JWTs signed
// with the stand-in's own Call:ApiKey / Call:ApiSecret for a LiveKit server at Call:WsUrl.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;
using QRCoder;

namespace RenteZo.Stubs;

public static class BridgeStub
{
    /// <summary>Starts the stand-in on 127.0.0.1:port (0 = any free port); extra args are configuration (--Call:WsUrl=...).</summary>
    public static async Task<BridgeServer> StartAsync(int port = 0, string[]? args = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var server = new BridgeServer(app);
        await app.StartAsync();
        server.BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
        return server;
    }
}

/// <summary>A failure the client sees as {"error", "code", "retryAfter"} (or errCode/errMsg on the IM REST side).</summary>
public sealed class StubError(string message, string code = "", int retryAfter = 0) : Exception(message)
{
    public string Code { get; } = code;
    public int RetryAfter { get; } = retryAfter;
}

public sealed class BridgeServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly object _gate = new();
    readonly byte[] _signKey = RandomNumberGenerator.GetBytes(32);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    long _lastMs;

    public string BaseUrl { get; internal set; } = "";
    public string BridgeUrl => BaseUrl + "/bridge";
    public string ImApiUrl => BaseUrl + "/api";
    public string UpdateUrl => BaseUrl + "/downloads/windows.json";

    // Settings (configuration keys in brackets; tests may change them at any time).
    public int CodeTtlSeconds { get; set; } = 600;
    public int ResendAfterSeconds { get; set; } = 60;
    public int PageSize { get; set; } = 10;
    public long MinPartSize { get; set; } = 5 * 1024 * 1024;
    /// <summary>When false, initiate_multipart_upload signs no part and the client must call auth_sign.</summary>
    public bool SignPartsAtInitiate { get; set; } = true;
    public string CallWsUrl { get; set; }        // [Call:WsUrl]
    public string CallApiKey { get; set; }       // [Call:ApiKey]
    public string CallApiSecret { get; set; }    // [Call:ApiSecret]
    public string[] IceUrls { get; set; }        // [Call:IceUrls], comma separated
    public string? IceUsername { get; set; }     // [Call:IceUsername]
    public string? IceCredential { get; set; }   // [Call:IceCredential]
    public List<string> Bots { get; } = ["bot_ai", "bot_manager"];
    /// <summary>The update manifest {version, minVersion, url, notes}; null answers 404.</summary>
    public JsonObject? Manifest { get; set; }    // [Update:Version], [Update:MinVersion], [Update:Url], [Update:Notes]

    // What the stand-in recorded, readable by tests.
    public List<JsonObject> Reports { get; } = [];
    public List<JsonObject> CrashReports { get; } = [];
    public List<JsonObject> Burns { get; } = [];
    public List<JsonObject> BotClicks { get; } = [];

    sealed class User { public string UserID = "", Email = "", Password = "", Nickname = "", ImToken = "", ChatToken = ""; }
    sealed record Code(string Value, string Purpose, DateTime Sent, DateTime Expires);
    sealed class Upload { public string Name = "", Hash = ""; public long Size, PartSize; public int PartCount; public Dictionary<int, byte[]> Parts = []; }

    readonly Dictionary<string, User> _byEmail = [], _byId = [];
    readonly Dictionary<string, Code> _codes = [];
    readonly Dictionary<string, string> _lastCode = [];
    readonly Dictionary<string, Dictionary<string, string>> _keys = [];
    readonly List<JsonObject> _posts = [];
    readonly Dictionary<string, (JsonObject Poll, string Owner, Dictionary<string, List<int>> Votes)> _polls = [];
    readonly Dictionary<string, List<JsonObject>> _stars = [];
    readonly List<JsonObject> _schedules = [];
    readonly Dictionary<string, (JsonObject Item, string Publisher)> _directory = [];
    readonly Dictionary<string, string> _invites = [];
    readonly Dictionary<string, HashSet<string>> _groupBots = [];
    readonly Dictionary<string, long> _lastSeen = [];
    readonly Dictionary<string, JsonObject> _privacy = [];
    readonly HashSet<string> _deleted = [];
    readonly Dictionary<string, string> _rooms = [];
    readonly Dictionary<string, Upload> _uploads = [];
    readonly Dictionary<string, (byte[] Bytes, string Hash)> _objects = [];

    readonly Dictionary<string, Func<string, JsonObject, JsonObject>> _bridge = [];

    internal BridgeServer(WebApplication app)
    {
        _app = app;
        var cfg = app.Configuration;
        CallWsUrl = cfg["Call:WsUrl"] ?? "ws://127.0.0.1:7880";
        CallApiKey = cfg["Call:ApiKey"] ?? "devkey";
        CallApiSecret = cfg["Call:ApiSecret"] ?? "secret";
        IceUrls = (cfg["Call:IceUrls"] ?? "stun:127.0.0.1:3478").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IceUsername = cfg["Call:IceUsername"];
        IceCredential = cfg["Call:IceCredential"];
        if (cfg.GetSection("Update").Exists())
            Manifest = new JsonObject { ["version"] = cfg["Update:Version"], ["minVersion"] = cfg["Update:MinVersion"],
                ["url"] = cfg["Update:Url"], ["notes"] = cfg["Update:Notes"] };
        MapBridge();
        app.MapPost("/bridge/{**path}", BridgeAsync);
        app.MapGet("/bridge/qr", (string? data) => Results.File(PngByteQRCodeHelper.GetQRCode(data ?? "", QRCodeGenerator.ECCLevel.M, 10), "image/png"));
        app.MapPost("/api/object/{op}", ImApiAsync);
        app.MapPut("/objects/parts/{uploadId}/{part:int}", PutPartAsync);
        app.MapGet("/objects/{**name}", (string name) =>
        {
            lock (_gate)
                if (!_objects.TryGetValue(name, out var o)) return Results.NotFound();
                else return Results.File(o.Bytes, new FileExtensionContentTypeProvider().TryGetContentType(name, out var ct) ? ct : "application/octet-stream");
        });
        app.MapGet("/downloads/windows.json", () => Manifest is { } m ? Results.Text(m.ToJsonString(), "application/json") : Results.NotFound());
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();
    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }

    /// <summary>The last code e-mailed to this address (also written to the console), or null.</summary>
    public string? LastCode(string email) { lock (_gate) return _lastCode.GetValueOrDefault(email.Trim().ToLowerInvariant()); }

    /// <summary>The stored bytes behind an uploaded object's URL, or null.</summary>
    public byte[]? ObjectBytes(string url)
    {
        var prefix = BaseUrl + "/objects/";
        lock (_gate) return url.StartsWith(prefix) && _objects.TryGetValue(Uri.UnescapeDataString(url[prefix.Length..]), out var o) ? o.Bytes : null;
    }

    long NowMs()
    {
        // Strictly increasing, so paging by createdAt never skips or repeats an item made in the same millisecond.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return _lastMs = Math.Max(now, _lastMs + 1);
    }

    static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Str(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static double? Num(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    static bool Bool(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue<bool>(out var x) && x;
    static List<string> Strings(JsonObject b, string k) => b[k] is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(s => s != "").ToList() : [];
    static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());
    static string Need(JsonObject b, string k) => Str(b, k) is { Length: > 0 } s ? s : throw new StubError(k + " required");
    string Nick(string uid) => _byId.TryGetValue(uid, out var u) ? u.Nickname : "";

    async Task BridgeAsync(HttpContext ctx, string path)
    {
        JsonObject reply;
        try
        {
            var body = (await JsonNode.ParseAsync(ctx.Request.Body)) as JsonObject ?? throw new StubError("JSON object expected");
            path = "/" + path;
            reply = path switch
            {
                "/link/preview" => await LinkPreviewAsync(Caller(body), body),
                "/ai/transcribe" => await TranscribeAsync(Caller(body), body),
                _ when _bridge.TryGetValue(path, out var h) => Run(h, path, body),
                _ => throw new StubError("unknown path " + path, "not_found"),
            };
        }
        catch (StubError e)
        {
            reply = new JsonObject { ["error"] = e.Message, ["code"] = e.Code };
            if (e.RetryAfter > 0) reply["retryAfter"] = e.RetryAfter;
        }
        catch (Exception e)
        {
            reply = new JsonObject { ["error"] = e.Message, ["code"] = "bad_request" };
        }
        await ctx.Response.WriteAsJsonAsync(reply);
    }

    JsonObject Run(Func<string, JsonObject, JsonObject> h, string path, JsonObject body)
    {
        lock (_gate) return h(path.StartsWith("/auth/") || path == "/crash/report" ? "" : Caller(body), body);
    }

    /// <summary>Every non-auth call carries token + userID; a user registered here must present the token issued to it.</summary>
    string Caller(JsonObject b)
    {
        var uid = Str(b, "userID"); var token = Str(b, "token");
        lock (_gate)
            if (uid == "" || token == "" || _deleted.Contains(uid) || (_byId.TryGetValue(uid, out var u) && u.ImToken != token))
                throw new StubError("unauthorized", "unauthorized");
        return uid;
    }

    void MapBridge()
    {
        var b = _bridge;
        /* ---- e-mail auth ---- */
        b["/auth/email/send"] = (_, r) =>
        {
            var email = Email(r); var purpose = Str(r, "purpose");
            if (purpose is not ("register" or "reset")) throw new StubError("unknown purpose", "bad_request");
            if (purpose == "register" && _byEmail.ContainsKey(email)) throw new StubError("email already registered", "email_taken");
            if (purpose == "reset" && !_byEmail.ContainsKey(email)) throw new StubError("email not registered", "email_not_found");
            if (_codes.TryGetValue(email, out var old) && (DateTime.UtcNow - old.Sent).TotalSeconds < ResendAfterSeconds)
                throw new StubError("too many requests", "rate_limited", (int)Math.Ceiling(ResendAfterSeconds - (DateTime.UtcNow - old.Sent).TotalSeconds));
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _codes[email] = new Code(code, purpose, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(CodeTtlSeconds));
            _lastCode[email] = code;
            Console.WriteLine($"[bridge stand-in] {purpose} code for {email}: {code}");
            return new JsonObject { ["ttl"] = CodeTtlSeconds };
        };
        b["/auth/email/register"] = (_, r) =>
        {
            var email = Email(r);
            if (_byEmail.ContainsKey(email)) throw new StubError("email already registered", "email_taken");
            UseCode(email, "register", Str(r, "code"));
            var u = new User { UserID = NewUserId(), Email = email, Password = Need(r, "password"), Nickname = Str(r, "nickname"), ImToken = Token(), ChatToken = Token() };
            _byEmail[email] = _byId[u.UserID] = u;
            return AuthReply(u);
        };
        b["/auth/email/reset"] = (_, r) =>
        {
            var email = Email(r);
            if (!_byEmail.TryGetValue(email, out var u)) throw new StubError("email not registered", "email_not_found");
            UseCode(email, "reset", Str(r, "code"));
            u.Password = Need(r, "password");
            return AuthReply(u);
        };
        b["/auth/email/login"] = (_, r) =>
        {
            var email = Email(r);
            if (!_byEmail.TryGetValue(email, out var u)) throw new StubError("email not registered", "email_not_found");
            if (!string.Equals(u.Password, Str(r, "password"), StringComparison.OrdinalIgnoreCase)) throw new StubError("wrong email or password", "password_wrong");
            return AuthReply(u);
        };
        /* ---- calls ---- */
        b["/call/invite"] = (uid, r) => CallReply(uid, NewRoom(uid));
        b["/call/group-invite"] = (uid, r) => { Need(r, "groupID"); return CallReply(uid, NewRoom(uid)); };
        b["/call/accept"] = (uid, r) => _rooms.ContainsKey(Str(r, "roomID")) ? CallReply(uid, Str(r, "roomID")) : throw new StubError("no such room", "not_found");
        /* ---- moments ---- */
        b["/moments/feed"] = (uid, r) =>
        {
            var before = Num(r, "before") ?? double.MaxValue;
            var older = _posts.Where(p => (double)p["createdAt"]! < before).OrderByDescending(p => (double)p["createdAt"]!).ToList();
            return new JsonObject { ["posts"] = Arr(older.Take(PageSize).Select(p => p.DeepClone())), ["hasMore"] = older.Count > PageSize };
        };
        b["/moments/create"] = (uid, r) =>
        {
            var images = Strings(r, "images");
            if (Str(r, "content").Trim() == "" && images.Count == 0) throw new StubError("empty post");
            if (images.Count > 9) throw new StubError("at most 9 images");
            var post = new JsonObject
            {
                ["_id"] = NewId("m"), ["userID"] = uid, ["nickname"] = Nick(uid), ["faceURL"] = "", ["content"] = Str(r, "content"),
                ["images"] = Arr(images.Select(i => (JsonNode?)i)), ["likes"] = new JsonArray(), ["comments"] = new JsonArray(), ["createdAt"] = (double)NowMs(),
            };
            _posts.Add(post);
            return new JsonObject { ["post"] = post.DeepClone() };
        };
        b["/moments/like"] = (uid, r) =>
        {
            var post = Post(r); var likes = post["likes"]!.AsArray();
            var mine = likes.FirstOrDefault(l => (string?)l!["userID"] == uid);
            if (mine != null) likes.Remove(mine); else likes.Add(new JsonObject { ["userID"] = uid, ["nickname"] = Nick(uid) });
            return new JsonObject { ["post"] = post.DeepClone() };
        };
        b["/moments/comment"] = (uid, r) =>
        {
            var post = Post(r); var text = Str(r, "text").Trim();
            if (text == "") throw new StubError("empty comment");
            post["comments"]!.AsArray().Add(new JsonObject { ["_id"] = NewId("c"), ["userID"] = uid, ["nickname"] = Nick(uid), ["text"] = text, ["createdAt"] = (double)NowMs() });
            return new JsonObject { ["post"] = post.DeepClone() };
        };
        b["/moments/delete"] = (uid, r) =>
        {
            var post = Post(r);
            if ((string?)post["userID"] != uid) throw new StubError("not your post", "forbidden");
            _posts.Remove(post);
            return [];
        };
        /* ---- polls ---- */
        b["/poll/create"] = (uid, r) =>
        {
            var options = Strings(r, "options");
            if (Str(r, "question").Trim() == "" || options.Count < 2) throw new StubError("a question and at least two options are required");
            var id = NewId("p");
            _polls[id] = (new JsonObject { ["pollID"] = id, ["question"] = Str(r, "question"), ["options"] = Arr(options.Select(o => (JsonNode?)o)), ["multi"] = Bool(r, "multi"), ["anonymous"] = Bool(r, "anonymous"), ["closed"] = false }, uid, []);
            return new JsonObject { ["pollID"] = id };
        };
        b["/poll/vote"] = (uid, r) =>
        {
            var (poll, _, votes) = Poll(r);
            var picks = r["optionIndexes"] is JsonArray a ? a.Select(x => (int?)x ?? -1).Distinct().ToList() : [];
            if ((bool)poll["closed"]!) throw new StubError("poll closed", "closed");
            if (picks.Count == 0 || picks.Any(i => i < 0 || i >= poll["options"]!.AsArray().Count)) throw new StubError("invalid option");
            if (picks.Count > 1 && !(bool)poll["multi"]!) throw new StubError("single choice poll");
            votes[uid] = picks;
            return new JsonObject { ["poll"] = PollView(poll, votes, uid) };
        };
        b["/poll/get"] = (uid, r) => { var (poll, _, votes) = Poll(r); return new JsonObject { ["poll"] = PollView(poll, votes, uid) }; };
        b["/poll/close"] = (uid, r) =>
        {
            var (poll, owner, _) = Poll(r);
            if (owner != uid) throw new StubError("only the creator can close the poll", "forbidden");
            poll["closed"] = true;
            return [];
        };
        /* ---- stars ---- */
        b["/star/add"] = (uid, r) =>
        {
            if (r["message"] is not JsonObject m || Str(m, "clientMsgID") == "") throw new StubError("message.clientMsgID required");
            var list = _stars.TryGetValue(uid, out var l) ? l : _stars[uid] = [];
            list.RemoveAll(x => Str(x, "clientMsgID") == Str(m, "clientMsgID"));
            var item = (JsonObject)m.DeepClone(); item["starredAt"] = (double)NowMs();
            list.Add(item);
            return [];
        };
        b["/star/remove"] = (uid, r) =>
        {
            if (!_stars.TryGetValue(uid, out var l) || l.RemoveAll(x => Str(x, "clientMsgID") == Str(r, "clientMsgID")) == 0) throw new StubError("not starred", "not_found");
            return [];
        };
        b["/star/list"] = (uid, r) =>
        {
            var before = Num(r, "before") ?? double.MaxValue;
            var items = _stars.GetValueOrDefault(uid, []).Where(x => (double)x["starredAt"]! < before).OrderByDescending(x => (double)x["starredAt"]!).Take(PageSize);
            return new JsonObject { ["items"] = Arr(items.Select(x => x.DeepClone())) };
        };
        /* ---- schedules ---- */
        b["/schedule/create"] = (uid, r) =>
        {
            if (Str(r, "text").Trim() == "" || (Str(r, "recvID") == "" && Str(r, "groupID") == "")) throw new StubError("text and recvID or groupID required");
            if ((Num(r, "sendAt") ?? 0) <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) throw new StubError("sendAt must be in the future");
            var id = NewId("s");
            _schedules.Add(new JsonObject { ["_id"] = id, ["userID"] = uid, ["recvID"] = Str(r, "recvID"), ["groupID"] = Str(r, "groupID"), ["text"] = Str(r, "text"), ["sendAt"] = Num(r, "sendAt"), ["status"] = "pending" });
            return new JsonObject { ["scheduleID"] = id };
        };
        b["/schedule/list"] = (uid, r) => new JsonObject { ["items"] = Arr(_schedules.Where(s => Str(s, "userID") == uid).OrderBy(s => (double)s["sendAt"]!).Select(s => s.DeepClone())) };
        b["/schedule/cancel"] = (uid, r) =>
        {
            var s = _schedules.FirstOrDefault(x => Str(x, "_id") == Str(r, "scheduleID") && Str(x, "userID") == uid) ?? throw new StubError("no such schedule", "not_found");
            if (Str(s, "status") != "pending") throw new StubError("schedule is " + Str(s, "status"));
            s["status"] = "cancelled";
            return [];
        };
        /* ---- group directory, invite links, group bots ---- */
        b["/directory/publish"] = (uid, r) =>
        {
            var gid = Need(r, "groupID");
            _directory[gid] = (new JsonObject { ["groupID"] = gid, ["name"] = Str(r, "name") is { Length: > 0 } n ? n : gid, ["faceURL"] = Str(r, "faceURL"), ["intro"] = Str(r, "intro"), ["memberCount"] = (int)(Num(r, "memberCount") ?? 0) }, uid);
            return [];
        };
        b["/directory/unpublish"] = (uid, r) =>
        {
            if (!_directory.TryGetValue(Str(r, "groupID"), out var d)) throw new StubError("not published", "not_found");
            if (d.Publisher != uid) throw new StubError("published by another user", "forbidden");
            _directory.Remove(Str(r, "groupID"));
            return [];
        };
        b["/directory/list"] = (uid, r) =>
        {
            var q = Str(r, "q").Trim();
            var hits = _directory.Values.Select(d => d.Item).Where(i => q == "" || new[] { "groupID", "name", "intro" }.Any(k => Str(i, k).Contains(q, StringComparison.OrdinalIgnoreCase)));
            return new JsonObject { ["items"] = Arr(hits.Select(i => i.DeepClone())) };
        };
        b["/invite/create"] = (uid, r) =>
        {
            var gid = Need(r, "groupID");
            var code = _invites.TryGetValue(gid, out var c) ? c : _invites[gid] = NewId("");
            return new JsonObject { ["link"] = BridgeUrl + "/join/" + code };
        };
        b["/invite/revoke"] = (uid, r) => _invites.Remove(Str(r, "groupID")) ? [] : throw new StubError("no active link", "not_found");
        b["/group/bots"] = (uid, r) => BotList(Need(r, "groupID"));
        b["/group/bots/set"] = (uid, r) =>
        {
            var gid = Need(r, "groupID"); var bot = Str(r, "botID");
            if (!Bots.Contains(bot)) throw new StubError("unknown bot " + bot, "not_found");
            var set = _groupBots.TryGetValue(gid, out var s) ? s : _groupBots[gid] = [];
            if (Bool(r, "enabled")) set.Add(bot); else set.Remove(bot);
            return BotList(gid);
        };
        b["/botclick"] = (uid, r) => { if (!Bots.Contains(Str(r, "botID"))) throw new StubError("unknown bot", "not_found"); BotClicks.Add(Record(uid, r)); return []; };
        /* ---- view-once, AI ---- */
        b["/viewonce/burn"] = (uid, r) =>
        {
            Need(r, "conversationID");
            if (!Burns.Any(x => Str(x, "userID") == uid && Str(x, "conversationID") == Str(r, "conversationID") && Num(x, "seq") == Num(r, "seq"))) Burns.Add(Record(uid, r));
            return [];
        };
        b["/ai/suggest"] = (uid, r) =>
        {
            var last = Messages(r).LastOrDefault(m => !m.Me && m.Text.Trim() != "");
            if (last.Text is null) return new JsonObject { ["suggestions"] = new JsonArray() };
            var topic = last.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).OrderByDescending(w => w.Length).First();
            return new JsonObject { ["suggestions"] = Arr(new[] { $"@{last.Name} {topic}?", $"OK, {last.Name}.", $"Re: {Clip(last.Text, 40)}" }.Select(s => (JsonNode?)s)) };
        };
        b["/ai/summary"] = (uid, r) =>
        {
            var msgs = Messages(r).Where(m => m.Text is { Length: > 0 }).ToList();
            var names = string.Join(", ", msgs.Select(m => m.Name).Distinct());
            var summary = msgs.Count == 0 ? "" : $"{msgs.Count} messages from {names}: {Clip(msgs[0].Text, 60)} … {Clip(msgs[^1].Text, 60)}";
            return new JsonObject
            {
                ["result"] = new JsonObject
                {
                    ["summary"] = summary,
                    ["keyPoints"] = Arr(msgs.Select(m => m.Text).Distinct().OrderByDescending(t => t.Length).Take(3).Select(t => (JsonNode?)t)),
                    ["actions"] = Arr(msgs.Where(m => m.Text.TrimEnd().EndsWith('?') || m.Text.TrimEnd().EndsWith('？')).Select(m => (JsonNode?)$"{m.Name}: {m.Text}")),
                },
            };
        };
        // No translation happens here: the text comes back unchanged behind the target language in
        // brackets, or [auto] when none is given, e.g. to "fr" and text "hi" give "[fr] hi", where
        // a real translation service would return translated text.
        b["/ai/translate"] = (uid, r) => new JsonObject { ["text"] = $"[{(Str(r, "to") is { Length: > 0 } to ? to : "auto")}] {Str(r, "text")}" };
        /* ---- keys, presence, report, privacy, account, crash ---- */
        b["/keys/publish"] = (uid, r) =>
        {
            var dev = _keys.TryGetValue(uid, out var d) ? d : _keys[uid] = [];
            dev[Str(r, "deviceID") is { Length: > 0 } id ? id : "legacy"] = Need(r, "pubKey");
            return [];
        };
        b["/keys/get"] = (uid, r) =>
        {
            JsonObject devices = [], keys = [];
            foreach (var u in Strings(r, "userIDs").Distinct().Where(_keys.ContainsKey))
            {
                devices[u] = Arr(_keys[u].Select(kv => (JsonNode?)new JsonObject { ["deviceID"] = kv.Key, ["pubKey"] = kv.Value }));
                keys[u] = _keys[u].Values.Last();
            }
            return new JsonObject { ["devices"] = devices, ["keys"] = keys };
        };
        b["/presence/beat"] = (uid, r) => { _lastSeen[uid] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); return []; };
        b["/presence/get"] = (uid, r) =>
        {
            JsonObject seen = [];
            foreach (var u in Strings(r, "userIDs").Distinct())
                if (_lastSeen.TryGetValue(u, out var ms) && (bool?)PrivacyOf(u)["showOnline"] != false) seen[u] = ms;
            return new JsonObject { ["lastSeen"] = seen };
        };
        b["/report"] = (uid, r) => { Need(r, "category"); Reports.Add(Record(uid, r)); return []; };
        b["/privacy/set"] = (uid, r) =>
        {
            var p = PrivacyOf(uid);
            foreach (var k in new[] { "showOnline", "showAvatar", "showPhone" })
                if (r[k] is JsonValue v && v.TryGetValue<bool>(out var on)) p[k] = on;
            return new JsonObject { ["privacy"] = p.DeepClone() };
        };
        b["/account/delete"] = (uid, r) =>
        {
            if (_byId.Remove(uid, out var u)) _byEmail.Remove(u.Email);
            _deleted.Add(uid); _keys.Remove(uid); _lastSeen.Remove(uid); _stars.Remove(uid);
            return [];
        };
        b["/crash/report"] = (_, r) => { CrashReports.Add((JsonObject)r.DeepClone()); return []; };
    }

    static string Email(JsonObject r)
    {
        var e = Str(r, "email").Trim().ToLowerInvariant();
        return Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? e : throw new StubError("invalid email", "invalid_email");
    }

    void UseCode(string email, string purpose, string code)
    {
        if (!_codes.TryGetValue(email, out var c) || c.Purpose != purpose) throw new StubError("wrong code", "code_wrong");
        if (DateTime.UtcNow > c.Expires) throw new StubError("code expired", "code_expired");
        if (c.Value != code.Trim()) throw new StubError("wrong code", "code_wrong");
        _codes.Remove(email);
    }

    string NewUserId()
    {
        string id;
        do id = RandomNumberGenerator.GetInt32(1_000_000_000, int.MaxValue).ToString(); while (_byId.ContainsKey(id));
        return id;
    }

    static JsonObject AuthReply(User u) => new() { ["userID"] = u.UserID, ["imToken"] = u.ImToken, ["chatToken"] = u.ChatToken, ["loggedIn"] = true };

    JsonObject Post(JsonObject r) => _posts.FirstOrDefault(p => Str(p, "_id") == Str(r, "postID")) ?? throw new StubError("no such post", "not_found");

    (JsonObject, string, Dictionary<string, List<int>>) Poll(JsonObject r) => _polls.TryGetValue(Str(r, "pollID"), out var p) ? p : throw new StubError("no such poll", "not_found");

    static JsonObject PollView(JsonObject poll, Dictionary<string, List<int>> votes, string uid)
    {
        var v = (JsonObject)poll.DeepClone();
        v["counts"] = Arr(Enumerable.Range(0, poll["options"]!.AsArray().Count).Select(i => (JsonNode?)votes.Values.Count(x => x.Contains(i))));
        v["totalVoters"] = votes.Count;
        v["myVote"] = Arr(votes.GetValueOrDefault(uid, []).Select(i => (JsonNode?)i));
        // Who voted for what is shown only in polls that are not anonymous.
        if (!(bool)poll["anonymous"]!) v["voters"] = new JsonObject(votes.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)Arr(kv.Value.Select(i => (JsonNode?)i)))));
        return v;
    }

    JsonObject BotList(string gid) => new() { ["bots"] = Arr(Bots.Select(b => (JsonNode?)new JsonObject { ["botID"] = b, ["inGroup"] = _groupBots.GetValueOrDefault(gid)?.Contains(b) == true })) };

    JsonObject PrivacyOf(string uid) => _privacy.TryGetValue(uid, out var p) ? p : _privacy[uid] = new JsonObject { ["showOnline"] = true, ["showAvatar"] = true, ["showPhone"] = true };

    static JsonObject Record(string uid, JsonObject r)
    {
        var o = (JsonObject)r.DeepClone(); o.Remove("token"); o["userID"] = uid; o["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return o;
    }

    static List<(bool Me, string Name, string Text)> Messages(JsonObject r) => r["messages"] is JsonArray a
        ? a.OfType<JsonObject>().Select(m => (Bool(m, "me"), Str(m, "name"), Str(m, "text"))).ToList() : [];

    static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    string NewRoom(string uid) { var id = NewId("room_"); _rooms[id] = uid; return id; }

    JsonObject CallReply(string uid, string room) => new()
    {
        ["roomID"] = room, ["lkToken"] = LiveKitToken(uid, room), ["wsUrl"] = CallWsUrl,
        ["iceServers"] = new JsonArray(new JsonObject { ["urls"] = Arr(IceUrls.Select(u => (JsonNode?)u)), ["username"] = IceUsername, ["credential"] = IceCredential }),
    };

    /// <summary>An HS256 JWT with a LiveKit video grant to join one room as this user.</summary>
    string LiveKitToken(string uid, string room)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var claims = new JsonObject
        {
            ["iss"] = CallApiKey, ["sub"] = uid, ["name"] = Nick(uid), ["nbf"] = now, ["exp"] = now + 6 * 3600,
            ["video"] = new JsonObject { ["room"] = room, ["roomJoin"] = true, ["canPublish"] = true, ["canSubscribe"] = true },
        };
        var body = B64(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(Encoding.UTF8.GetBytes(CallApiSecret), Encoding.UTF8.GetBytes(head + "." + body)))}";
    }

    /* ---------------- link preview, transcription (fetch outside the lock) ---------------- */

    static async Task<JsonObject> LinkPreviewAsync(string uid, JsonObject r)
    {
        if (!Uri.TryCreate(Str(r, "url"), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw new StubError("invalid url");
        var html = await Http.GetStringAsync(uri);
        string Meta(string name)
        {
            foreach (Match m in Regex.Matches(html, @"<meta\s[^>]*>", RegexOptions.IgnoreCase))
                if (Regex.IsMatch(m.Value, $@"(property|name)\s*=\s*[""']{Regex.Escape(name)}[""']", RegexOptions.IgnoreCase)
                    && Regex.Match(m.Value, @"content\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase) is { Success: true } c)
                    return WebUtility.HtmlDecode(c.Groups[2].Success ? c.Groups[2].Value : c.Groups[3].Value).Trim();
            return "";
        }
        var title = Meta("og:title") is { Length: > 0 } t ? t : WebUtility.HtmlDecode(Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
        var image = Meta("og:image");
        return new JsonObject
        {
            ["preview"] = new JsonObject
            {
                ["url"] = uri.ToString(), ["title"] = title,
                ["description"] = Meta("og:description") is { Length: > 0 } d ? d : Meta("description"),
                ["image"] = image == "" ? "" : new Uri(uri, image).ToString(),
                ["siteName"] = Meta("og:site_name") is { Length: > 0 } s ? s : uri.Host,
            },
        };
    }

    /// <summary>No speech engine here: the "transcript" describes the audio object fetched from the given URL.</summary>
    async Task<JsonObject> TranscribeAsync(string uid, JsonObject r)
    {
        var url = Need(r, "url");
        var bytes = ObjectBytes(url) ?? await Http.GetByteArrayAsync(url);
        return new JsonObject { ["text"] = $"[{Path.GetFileName(new Uri(url).AbsolutePath)}: {bytes.Length} bytes of audio]" };
    }

    /* ---------------- IM REST object storage ---------------- */

    async Task ImApiAsync(HttpContext ctx, string op)
    {
        JsonObject env;
        try
        {
            if (ctx.Request.Headers["token"].ToString() == "") throw new StubError("token missing", "1501");
            var r = (await JsonNode.ParseAsync(ctx.Request.Body)) as JsonObject ?? throw new StubError("JSON object expected");
            JsonObject data;
            lock (_gate) data = op switch
            {
                "part_limit" => new JsonObject { ["minPartSize"] = MinPartSize, ["maxPartSize"] = 5L * 1024 * 1024 * 1024, ["maxNumSize"] = 10000 },
                "initiate_multipart_upload" => Initiate(r),
                "auth_sign" => Sign(Need(r, "uploadID"), r["partNumbers"] is JsonArray a ? a.Select(x => (int?)x ?? 0) : []),
                "complete_multipart_upload" => Complete(r),
                _ => throw new StubError("unknown operation " + op),
            };
            env = new JsonObject { ["errCode"] = 0, ["errMsg"] = "", ["errDlt"] = "", ["data"] = data };
        }
        catch (Exception e)
        {
            env = new JsonObject { ["errCode"] = int.TryParse((e as StubError)?.Code, out var c) ? c : 1001, ["errMsg"] = e.Message, ["errDlt"] = "" };
        }
        await ctx.Response.WriteAsJsonAsync(env);
    }

    JsonObject Initiate(JsonObject r)
    {
        var size = (long)(Num(r, "size") ?? -1); var partSize = (long)(Num(r, "partSize") ?? 0); var hash = Need(r, "hash");
        var name = Need(r, "name");
        // Content already held under the same hash and size is not uploaded again.
        var held = _objects.FirstOrDefault(o => o.Value.Hash == hash && o.Value.Bytes.LongLength == size);
        if (held.Key != null) return new JsonObject { ["url"] = ObjectUrl(held.Key) };
        if (size < 0 || partSize <= 0) throw new StubError("size and partSize required");
        var count = (int)Math.Max(1, (size + partSize - 1) / partSize);
        if (count > 1 && partSize < MinPartSize) throw new StubError($"partSize below {MinPartSize}");
        var id = NewId("up");
        _uploads[id] = new Upload { Name = name, Hash = hash, Size = size, PartSize = partSize, PartCount = count };
        var signed = SignPartsAtInitiate ? Math.Min(count, (int)(Num(r, "maxParts") ?? count)) : 0;
        return new JsonObject { ["upload"] = new JsonObject { ["uploadID"] = id, ["partSize"] = partSize, ["sign"] = Sign(id, Enumerable.Range(1, signed)) } };
    }

    JsonObject Sign(string uploadId, IEnumerable<int> parts)
    {
        if (!_uploads.TryGetValue(uploadId, out var up)) throw new StubError("no such upload");
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString();
        return new JsonObject
        {
            ["url"] = $"{BaseUrl}/objects/parts/{uploadId}",
            ["parts"] = Arr(parts.Where(n => n >= 1 && n <= up.PartCount).Select(n => (JsonNode?)new JsonObject
            {
                ["partNumber"] = n, ["url"] = $"{BaseUrl}/objects/parts/{uploadId}/{n}",
                ["query"] = new JsonArray(
                    new JsonObject { ["key"] = "expires", ["values"] = new JsonArray(expires) },
                    new JsonObject { ["key"] = "signature", ["values"] = new JsonArray(PartSignature(uploadId, n, expires)) }),
            })),
        };
    }

    string PartSignature(string uploadId, int part, string expires) =>
        Convert.ToHexString(HMACSHA256.HashData(_signKey, Encoding.UTF8.GetBytes($"{uploadId}/{part}/{expires}"))).ToLowerInvariant();

    async Task<IResult> PutPartAsync(HttpContext ctx, string uploadId, int part)
    {
        var expires = ctx.Request.Query["expires"].ToString();
        if (!long.TryParse(expires, out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(PartSignature(uploadId, part, expires)), Encoding.UTF8.GetBytes(ctx.Request.Query["signature"].ToString())))
            return Results.StatusCode(403);
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        lock (_gate)
        {
            if (!_uploads.TryGetValue(uploadId, out var up) || part < 1 || part > up.PartCount) return Results.NotFound();
            up.Parts[part] = ms.ToArray();
        }
        return Results.Ok();
    }

    JsonObject Complete(JsonObject r)
    {
        if (!_uploads.TryGetValue(Need(r, "uploadID"), out var up)) throw new StubError("no such upload");
        var md5s = Strings(r, "parts");
        if (md5s.Count != up.PartCount || Enumerable.Range(1, up.PartCount).Any(n => !up.Parts.ContainsKey(n))) throw new StubError("parts missing");
        for (int n = 1; n <= up.PartCount; n++)
            if (Md5(up.Parts[n]) != md5s[n - 1].ToLowerInvariant()) throw new StubError($"part {n} md5 mismatch");
        var bytes = Enumerable.Range(1, up.PartCount).SelectMany(n => up.Parts[n]).ToArray();
        if (bytes.LongLength != up.Size || Md5(Encoding.UTF8.GetBytes(string.Join(",", md5s.Select(m => m.ToLowerInvariant())))) != up.Hash)
            throw new StubError("size or hash mismatch");
        _uploads.Remove(Str(r, "uploadID"));
        _objects[up.Name] = (bytes, up.Hash);
        return new JsonObject { ["url"] = ObjectUrl(up.Name) };
    }

    static string Md5(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();

    string ObjectUrl(string name) => BaseUrl + "/objects/" + string.Join('/', name.Split('/').Select(Uri.EscapeDataString));
}
