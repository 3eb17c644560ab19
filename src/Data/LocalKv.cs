/*
 * Keeps a small string store and talks to an Open IM style HTTP API. LocalKv loads a JSON file
 * from the local app folder into a cache once, under one lock. It rewrites the whole file after
 * every set or remove, and it prefixes keys with the user id given to SetScope. Net shares one
 * HttpClient, and ImApiAsync turns any nonzero errCode into an ApiException. UploadBytesAsync
 * reads part limits, hashes each part, starts a multipart upload, PUTs every part to its signed
 * URL (fetching more signatures when some are missing), then completes the upload and returns its
 * URL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace RenteZo.Data;

/// <summary>Local key/value in LocalApplicationData (replaces ApplicationData.Current.LocalSettings).
/// Works unpackaged. Values are plain JSON-serializable strings; callers handle their own JSON.</summary>
public static class LocalKv
{
    /// <summary>
    /// Guards _cache, _read and _scope; Load and Flush lock it again inside callers' locks, which
    /// works because Monitor locks are reentrant.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Null until the first Load; after a failed read it holds only values set since, which a later
    /// successful Load lays over the file's contents.
    /// </summary>
    static Dictionary<string, string>? _cache;
    static bool _read;       // the file has been read into _cache
    static string? _scope;   // user id used in the "u:<id>:" key prefix

    /// <summary>Scope subsequent Get/Set/Remove to this Open IM userID.</summary>
    public static void SetScope(string? userId)
    {
        // Null and empty both clear the scope, so later calls use bare keys.
        lock (Gate) _scope = string.IsNullOrEmpty(userId) ? null : userId;
    }

    // caller calls with GLOBAL constants; account-scoped keys are prefixed here
    static string ScopedKey(string key) => _scope == null ? key : "u:" + _scope + ":" + key;

    static string FilePath => Path.Combine(ApplicationDataCompat.LocalFolderPath, "rentezo_kv.json");
    static Dictionary<string, string> Load()
    {
        lock (Gate)
        {
            // After one successful read the file is never read again, so changes made to it by
            // anything else are not seen.
            if (_read) return _cache!;
            try
            {
                // A missing file, or one holding JSON null, starts an empty store.
                var stored = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
                // Values set while the file could not be read go over the ones read now.
                foreach (var (k, v) in _cache ?? new()) stored[k] = v;
                _cache = stored; _read = true;
            }
            // A file that cannot be read now (locked, or half written) is not taken as empty: the
            // next call reads it again.
            catch { _cache ??= new(); }
            return _cache;
        }
    }
    static void Flush()
    {
        lock (Gate)
        {
            // The folder is created on every flush, so a first write works on a fresh profile;
            // write errors reach the caller after the cache is already changed.
            Directory.CreateDirectory(ApplicationDataCompat.LocalFolderPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
        }
    }
    public static string? GetString(string key)
    {
        // With scope "42", key "theme" is looked up as "u:42:theme".
        lock (Gate) return Load().TryGetValue(ScopedKey(key), out var v) ? v : null;
    }
    public static void SetString(string key, string value)
    {
        lock (Gate) { Load()[ScopedKey(key)] = value; Flush(); }
    }
    public static void Remove(string key)
    {
        lock (Gate) { Load().Remove(ScopedKey(key)); Flush(); }
    }
    // unprefixed access for items that are device-global
    public static string? GetGlobalString(string key)
    {
        lock (Gate) return Load().TryGetValue(key, out var v) ? v : null;
    }
    public static void SetGlobalString(string key, string value)
    {
        // Global and scoped entries share one dictionary and file, told apart only by the "u:"
        // prefix.
        lock (Gate) { Load()[key] = value; Flush(); }
    }
    public static List<string> KeysWithPrefix(string prefix)
    {
        lock (Gate)
        {
            var full = ScopedKey(prefix);
            // With scope "42" and prefix "chat:", full is "u:42:chat:" and cut is 5, so stored key
            // "u:42:chat:7" comes back as "chat:7"; without a scope cut is 0.
            var cut = full.Length - prefix.Length; // length of the account scope segment
            return Load().Keys.Where(k => k.StartsWith(full, StringComparison.Ordinal))
                              .Select(k => k[cut..]).ToList();
        }
    }
}

/// <summary>Minimal HTTP + Open IM REST helpers.</summary>
public static class Net
{
    /// <summary>
    /// One client serves every call; the five minute timeout applies to each request, including
    /// every part PUT.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(5) };
    public static async Task<JsonObject> PostJsonAsync(string url, object body, IDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // A JsonNode is sent as written; any other object goes through the serializer's default
        // options.
        var json = body is JsonNode jn ? jn.ToJsonString() : JsonSerializer.Serialize(body);
        req.Content = new StringContent(json, Encoding.UTF8);
        req.Content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
        if (headers != null) foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The status code is not checked; a body that is not a JSON object gives an empty object
        // rather than an exception.
        try { return JsonNode.Parse(txt)?.AsObject() ?? new JsonObject(); } catch { return new JsonObject(); }
    }
    /// <summary>
    /// The environment variable, when set, replaces the built-in base address.
    /// </summary>
    internal static string ImApiUrl => Environment.GetEnvironmentVariable("RENTEZO_IM_API_URL") ?? "https://im-server.example/api";
    public sealed class ApiException : Exception { public ApiException(string message) : base(message) { } }
    static async Task<JsonObject> ImApiAsync(string path, JsonObject body, string imToken, CancellationToken ct)
    {
        // Trimming the trailing slash avoids a doubled slash, since every path here starts with
        // one; each call gets a new operationID.
        var b = await PostJsonAsync(ImApiUrl.TrimEnd('/') + path, body, new Dictionary<string, string>
        { ["operationID"] = Guid.NewGuid().ToString(), ["token"] = imToken }, ct).ConfigureAwait(false);
        // A missing errCode counts as -1, so an unparsable reply also throws.
        var code = (int?)b["errCode"] ?? -1;
        if (code != 0) throw new ApiException($"{path} errCode={code} {(string?)b["errMsg"]} {(string?)b["errDlt"]}");
        return b["data"]?.AsObject() ?? new JsonObject();
    }

    static string Md5Hex(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();

    public static async Task<string> UploadBytesAsync(byte[] bytes, string fileName, string imToken, string userId, CancellationToken ct = default)
    {
        // object name is '<userId>/<fileName>'
        var name = fileName.TrimStart('/');
        // For userId "42", "/a.png" becomes "42/a.png", while "42/a.png" stays as it is.
        if (!name.StartsWith(userId + "/", StringComparison.Ordinal)) name = userId + "/" + name;
        var lim = await ImApiAsync("/object/part_limit", new JsonObject(), imToken, ct).ConfigureAwait(false);
        var minPartSize = (long?)lim["minPartSize"] ?? 5242880L;
        var maxNumSize = (long?)lim["maxNumSize"] ?? 10000L;
        // With the fallback limits (5242880 bytes, 10000 parts), a 12 MiB file uses 5 MiB parts,
        // giving 3 parts. A file above the product gets a part size of ceiling(length / 10000), so
        // the count stays at most 10000.
        var partSize = bytes.Length <= minPartSize * maxNumSize ? minPartSize : (bytes.Length + maxNumSize - 1) / maxNumSize;
        var partCount = (int)((bytes.Length + partSize - 1) / partSize);
        // An empty array gives 0 by the ceiling, so one zero-length part is used and hashed.
        if (partCount < 1) partCount = 1;
        var md5s = new string[partCount];
        for (int i = 0; i < partCount; i++)
        {
            var off = i * partSize;
            var len = (int)Math.Min(partSize, bytes.LongLength - off);
            md5s[i] = Md5Hex(bytes.AsSpan((int)off, len).ToArray());
        }
        // One hash over the comma-joined part hashes stands for the whole content in the initiate
        // request.
        var nodesHash = Md5Hex(Encoding.UTF8.GetBytes(string.Join(",", md5s)));
        var init = await ImApiAsync("/object/initiate_multipart_upload", new JsonObject
        {
            ["hash"] = nodesHash,
            ["size"] = (long)bytes.Length,
            ["partSize"] = partSize,
            ["maxParts"] = Math.Min(20, partCount),
            ["cause"] = "",
            ["name"] = name,
            ["contentType"] = "application/octet-stream"
        }, imToken, ct).ConfigureAwait(false);

        // With no upload object, a direct url is the only accepted result.
        if (init["upload"] is not JsonObject upload)
        {
            // already present — some servers return url directly
            var direct = (string?)init["url"];
            if (!string.IsNullOrEmpty(direct)) return direct!;
            throw new ApiException("initiate upload: no upload info and no url");
        }
        var uploadId = (string?)upload["uploadID"] ?? "";
        var sign = upload["sign"]?.AsObject() ?? new JsonObject();
        for (int i = 0; i < partCount; i++)
        {
            var partNumber = i + 1;
            // A part is matched by its 1-based partNumber in the current sign reply.
            var part = sign["parts"]?.AsArray()?.OfType<JsonObject>().FirstOrDefault(p => (int?)p["partNumber"] == partNumber);
            if (part == null)
            {
                // sign server hands back no parts — re-auth from this part on
                var partNumbers = new JsonArray();
                // Asks for up to 20 signatures from this part on: for part 21 of 50, parts 21 to
                // 40.
                for (int n = partNumber; n <= Math.Min(partCount, partNumber + 19); n++) partNumbers.Add(n);
                var re = await ImApiAsync("/object/auth_sign", new JsonObject
                {
                    ["uploadID"] = uploadId,
                    ["partNumbers"] = partNumbers
                }, imToken, ct).ConfigureAwait(false);
                // The new reply replaces sign, so later parts, the shared url, query and headers
                // all come from it.
                sign = re;
                part = re["parts"]?.AsArray()?.OfType<JsonObject>().FirstOrDefault(p => (int?)p["partNumber"] == partNumber)
                    ?? throw new ApiException($"auth_sign missing part {partNumber}");
            }
            var url = (string?)part["url"];
            // A part without its own URL falls back to the sign-level URL.
            if (string.IsNullOrEmpty(url)) url = (string?)sign["url"] ?? "";
            var ub = new UriBuilder(url);
            // Set replaces earlier values, so for a key with several values the last one wins, and
            // part-level query items override sign-level ones.
            var q = System.Web.HttpUtility.ParseQueryString(ub.Query);
            foreach (var node in new[] { sign["query"], part["query"] })
                if (node is JsonArray arr) foreach (var kv in arr.OfType<JsonObject>())
                {
                    var key = (string?)kv["key"] ?? "";
                    if (kv["values"] is JsonArray vs) foreach (var v in vs) q.Set(key, (string?)v ?? "");
                }
            ub.Query = q.ToString();
            var off = i * partSize;
            var len = (int)Math.Min(partSize, bytes.LongLength - off);
            using var putReq = new HttpRequestMessage(HttpMethod.Put, ub.Uri);
            // The content is a slice of the caller's array, sent at the same offset and length
            // that were hashed.
            putReq.Content = new ByteArrayContent(bytes, (int)off, len);
            foreach (var node in new[] { sign["header"], part["header"] })
                if (node is JsonArray arr) foreach (var kv in arr.OfType<JsonObject>())
                {
                    var key = (string?)kv["key"] ?? "";
                    if (kv["values"] is JsonArray vs)
                    {
                        var vals = vs.Select(v => (string?)v ?? "").ToArray();
                        // Headers that cannot go on the request, such as Content-Type, are put on
                        // the content instead.
                        if (!putReq.Headers.TryAddWithoutValidation(key, vals))
                            putReq.Content.Headers.TryAddWithoutValidation(key, vals);
                    }
                }
            using var putResp = await Http.SendAsync(putReq, ct).ConfigureAwait(false);
            // A failed part aborts the method before completion is requested.
            if (!putResp.IsSuccessStatusCode)
                throw new ApiException($"PUT part {partNumber} failed {(int)putResp.StatusCode}: {await putResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)}");
        }
        var md5sArr = new JsonArray();
        foreach (var m in md5s) md5sArr.Add(m);
        // The part hashes are sent in part order, the same list that produced nodesHash.
        var complete = await ImApiAsync("/object/complete_multipart_upload", new JsonObject
        {
            ["uploadID"] = uploadId, ["parts"] = md5sArr, ["name"] = name,
            ["contentType"] = "application/octet-stream", ["cause"] = ""
        }, imToken, ct).ConfigureAwait(false);
        // An empty or missing url is treated as failure.
        return (string?)complete["url"] is { Length: > 0 } u ? u : throw new ApiException("complete upload: empty url");
    }

    /// <summary>
    /// GetByteArrayAsync throws on a non-success status, so no error body is ever returned as data.
    /// </summary>
    public static async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct = default)
        => await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
}
