/*
 * Encrypts chat text and JSON envelopes end to end for every device of a peer, and also handles
 * media blobs, 1v1 call keys and safety codes, keeping all persistent state in LocalKv. Each
 * device has a P-256 key pair that EnsureKeysAsync creates once, caches in memory and publishes
 * with a random device id. Peer device lists come from BridgeApi through a five-minute cache, and
 * every fetch for another user also runs a trust-on-first-use pin check. BuildSecretAsync encrypts
 * through per-device ratchet sessions that are saved as JSON, and DecryptAsync reverses v3, v2 or
 * legacy v1 payloads, rebuilding a receiving session from the sender's static key when the stored
 * one fails. Plaintext is cached by message id, so the sender's own messages and repeated messages
 * are not decrypted again.
 */
namespace RenteZo.E2E;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteZo.Data;

// E2E 加密（Double Ratchet）：消息/媒体信封加密，私聊 1v1 通话密钥。
public static class E2E {
    /// <summary>
    /// Both values are base64: the private value is the P-256 scalar D, and the public value is the
    /// 65-byte uncompressed point built in EnsureKeysAsync.
    /// </summary>
    const string KPriv = "rentezo_e2e_priv", KPub = "rentezo_e2e_pub";
    /// <summary>
    /// The suffix after this prefix is the bare peerId for v2 single-recipient sessions, or
    /// "userId#deviceTag" for v3 fan-out sessions, so the two formats never share a ratchet state.
    /// </summary>
    const string SessPrefix = "rentezo_e2e2_sess:";     // v2：per-peer 设备 → Double Ratchet
    const string PtKeyPrefix = "rentezo_e2e2_pt:";      // 明文缓存（按消息 id）
    /// <summary>
    /// After each insert, PtPut removes the first Count−800 keys that KeysWithPrefix returns; for
    /// example, 803 cached entries lose 3.
    /// </summary>
    const int PtMax = 800;     // 明文缓存条目上限
    // 本设备的稳定 id（也用作消息里的设备 tag）
    const string KDev = "rentezo_e2e_devid";
    /// <summary>
    /// A null value means the key pair is not loaded yet. SetActiveUser and RotateKeysAsync reset
    /// both fields, which forces the next EnsureKeysAsync to reload or regenerate them.
    /// </summary>
    static string _myPriv, _myPub;    // 私钥一旦生成留内存
    /// <summary>
    /// A pin is stored as a JSON object mapping device tag to public key, and a pending warning is
    /// stored as the string "1".
    /// </summary>
    const string PinPrefix = "rentezo_e2e_pin:", WarnPrefix = "rentezo_e2e_warn:";  // TOFU：对方设备列表→首次见过的设备→其公钥(base64)；以及"钥匙变了"待处理标记

    static string B64(byte[] d) => Convert.ToBase64String(d);
    /// <summary>
    /// Null or empty input becomes a zero-length array, so missing JSON fields fail later in the
    /// crypto calls and do not fail here.
    /// </summary>
    static byte[] Unb64(string s) => string.IsNullOrEmpty(s) ? [] : Convert.FromBase64String(s);
    // 设置当前 E2E 账号（本模块自包含）；切换账号时先清私钥内存缓存
    public static void SetActiveUser(string userId) { LocalKv.SetScope(userId); _myPriv = _myPub = null; DevCache.Clear(); }

    // 保证本设备已有公钥并上报服务端（一次）；返回公钥
    public static async Task<string> EnsureKeysAsync(string imToken, string userId) {
        // Double-checked locking. The outer test skips the semaphore once keys are loaded, and the
        // inner test stops two concurrent first callers from generating and storing two different
        // key pairs.
        if (_myPub == null) {
            await KeysGate.WaitAsync();
            try {
                if (_myPub == null) {
                    // Both halves must be stored. If either one is missing, a fresh pair is
                    // generated and overwrites whatever is left.
                    var priv = LocalKv.GetString(KPriv); var pub = LocalKv.GetString(KPub);
                    if (priv != null && pub != null) { _myPriv = priv; _myPub = pub; }
                    else {
                        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                        var pp = ecdh.ExportParameters(true);
                        _myPriv = B64(pp.D!);
                        // Layout is 0x04, then the 32-byte X, then the 32-byte Y; SplitPubForV1
                        // accepts only this exact 65-byte form.
                        var raw65 = new byte[65]; raw65[0] = 0x04;
                        Buffer.BlockCopy(pp.Q.X!, 0, raw65, 1, 32); Buffer.BlockCopy(pp.Q.Y!, 0, raw65, 33, 32);
                        _myPub = B64(raw65);
                        LocalKv.SetString(KPriv, _myPriv); LocalKv.SetString(KPub, _myPub);
                    }
                }
            } finally { KeysGate.Release(); }
        }
        // Publication runs on every call, even when the keys were already in memory. Failures are
        // swallowed, so callers still get the local key when offline.
        try { await BridgeApi.KeysPublishAsync(imToken, userId, _myPub, DeviceId()); } catch { }   // 公钥+设备 id 幂等上报
        return _myPub;
    }
    /// <summary>
    /// Returns 12 random bytes as 24 lowercase hex characters, persisted so the tag stays stable
    /// across restarts; RotateKeysAsync keeps it, so a rotated key appears under the same tag.
    /// </summary>
    static string DeviceId() {
        var d = LocalKv.GetString(KDev); if (d != null) return d;
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        LocalKv.SetString(KDev, id); return id;
    }

    // 查对方设备：{tag, pk base64}；过 TOFU：首次见过就记下，之后公钥变了就标记"钥匙变了"（可能中间人）
    static readonly TimeSpan DevTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keyed by user id and stamped at fetch time. Empty lists are cached as well, so a user with
    /// no devices is not queried again for five minutes unless a caller forces it.
    /// </summary>
    static readonly Dictionary<string, (DateTime at, List<(string tag, string pk)> list)> DevCache = new();
    static readonly SemaphoreSlim KeysGate = new(1, 1);
    // 查对方设备列表；force=true 刷新缓存（对方刚发密文解不开时用，他可能刚换钥匙）
    static async Task<List<(string tag, string pk)>> FetchDevicesAsync(string imToken, string myUserId, string userId, bool force) {
        if (!force && DevCache.TryGetValue(userId, out var c) && DateTime.UtcNow - c.at < DevTtl) return c.list;
        var m = await BridgeApi.KeysDevicesAsync(imToken, myUserId, [userId]);
        // A user missing from the server's map is treated as having no devices.
        var list = m.TryGetValue(userId, out var v) ? v : [];
        DevCache[userId] = (DateTime.UtcNow, list);
        // TOFU applies only to other users; your own device list is never pinned.
        if (userId != myUserId) TofuCheck(userId, list);
        return list;
    }
    public static event Action<string>? KeyChangedEvent;   // 对方 E2E 密钥变了（可能中间人）
    static void TofuCheck(string userId, List<(string tag, string pk)> list) {
        // An empty list is neither pinned nor compared, so a temporary lookup miss cannot clear or
        // trigger anything.
        if (list.Count == 0) return;
        var pin = LocalKv.GetString(PinPrefix + userId);
        if (pin == null) { LocalKv.SetString(PinPrefix + userId, System.Text.Json.JsonSerializer.Serialize(list.ToDictionary(d => d.tag, d => d.pk))); return; }   // 首次见此人：固定他的每台设备
        // An unreadable pin makes the check return silently and leaves the stored pin untouched.
        Dictionary<string, string> known; try { known = JsonSerializer.Deserialize<Dictionary<string, string>>(pin) ?? []; } catch { return; }
        bool changed = false, gained = false;
        foreach (var (tag, pk) in list) {
            if (known.TryGetValue(tag, out var prev)) { if (prev != pk) changed = true; }   // 同设备钥匙变了 = 劫持
            else { known[tag] = pk; gained = true; }                                          // 对方新增设备 = 正常
        }
        // A changed key takes precedence over new devices: if both occur, the pin is not updated,
        // and the event fires only while the warning flag is not already "1".
        if (changed) {                               // 已存设备被替换：报一次警告（用户接受后才清）
            if (LocalKv.GetString(WarnPrefix + userId) != "1") { LocalKv.SetString(WarnPrefix + userId, "1"); KeyChangedEvent?.Invoke(userId); }
        } else if (gained) LocalKv.SetString(PinPrefix + userId, System.Text.Json.JsonSerializer.Serialize(known));   // 纯新增设备：并入 pin（不算警告）
    }
    public static bool KeyChanged(string userId) => LocalKv.GetString(WarnPrefix + userId) == "1";
    public static async Task AcceptNewKeysAsync(string imToken, string myUserId, string userId) {   // 用户确认接受：换 pin + 清警告
        // The forced fetch runs TofuCheck against the old pin first. The pin is then replaced
        // wholesale with the current list, dropping devices the server no longer reports, and the
        // event fires again so listeners see KeyChanged turn false.
        var list = await FetchDevicesAsync(imToken, myUserId, userId, force: true);
        LocalKv.SetString(PinPrefix + userId, System.Text.Json.JsonSerializer.Serialize(list.ToDictionary(d => d.tag, d => d.pk)));
        LocalKv.Remove(WarnPrefix + userId);
        KeyChangedEvent?.Invoke(userId);
    }

    // 查指定设备 tag 的公钥；cache 里没有先用缓存、不够再刷新一次服务端（解首条密文前的稳态）
    static async Task<string?> DeviceKeyAsync(string imToken, string myUserId, string userId, string dev, bool force) {
        // When no device matches, FirstOrDefault yields the default tuple, whose pk is null.
        var hit = (await FetchDevicesAsync(imToken, myUserId, userId, force)).FirstOrDefault(x => x.tag == dev).pk;
        if (hit != null || force) return hit;
        // A non-forced call can cost up to two fetches. DecryptAsync then also calls with
        // force=true, so a missing sender key can lead to three lookups in total.
        return (await FetchDevicesAsync(imToken, myUserId, userId, true)).FirstOrDefault(x => x.tag == dev).pk;   // 对方刚换钥：忽略缓存再查一次
    }

    /// <summary>
    /// "First" means first in the order the server returned the list. The result is null when the
    /// peer has no devices.
    /// </summary>
    public static async Task<string?> PeerKeyAsync(string imToken, string userId, string peerId)     // 对方第一台设备的公钥
        => (await FetchDevicesAsync(imToken, userId, peerId, false)).FirstOrDefault().pk;

    // ========== Double Ratchet（per-peer 设备：每个会话独立状态；会话按需重建无碍，因为密钥从密文里的 ephemeral 重算）==========
    static E2E2Core.State? LoadSess(string peerId) {
        // Returns null for a missing or unparsable session, and callers then build a fresh state
        // instead of failing.
        var s = LocalKv.GetString(SessPrefix + peerId);
        if (s == null) return null;
        try { return JsonSerializer.Deserialize<E2E2Core.State>(s); } catch { return null; }
    }
    static void SaveSess(string peerId, E2E2Core.State st) => LocalKv.SetString(SessPrefix + peerId, JsonSerializer.Serialize(st));
    static void PtPut(string clientMsgId, string text) {                         // 记密文对应的明文（按消息 id，同设备别重复解）
        // Messages without an id are never cached.
        if (string.IsNullOrEmpty(clientMsgId)) return;
        LocalKv.SetString(PtKeyPrefix + clientMsgId, text);
        var keys = LocalKv.KeysWithPrefix(PtKeyPrefix);
        if (keys.Count > PtMax) foreach (var k in keys.Take(keys.Count - PtMax)) LocalKv.Remove(k);
    }
    static string? PtGet(string clientMsgId) => string.IsNullOrEmpty(clientMsgId) ? null : LocalKv.GetString(PtKeyPrefix + clientMsgId);
    public static void CachePlain(string clientMsgId, string plaintext) => PtPut(clientMsgId, plaintext);   // 本端发送时按 id 记明文（收件回显用）

    // 文字消息 v2：每个对端设备（含自己另一台设备）各建一个 DR 会话 → 加密一次发给全部设备
    // clientMsgIdForCache = 本条消息的 id，用来记发送方自己的明文（否则重载/重启后这条发送方自己消息就空了，只剩别处加密载荷）
    public static async Task<string?> BuildSecretAsync(string imToken, string myUserId, string peerId, string text, string? clientMsgIdForCache = null) {
        // Returns null when the peer has no published devices. Targets are all of the peer's
        // devices plus this user's other devices, so your own devices can show the sent text.
        await EnsureKeysAsync(imToken, myUserId);
        var myDev = DeviceId();
        var peerDevs = await FetchDevicesAsync(imToken, myUserId, peerId, false);
        if (peerDevs.Count == 0) return null;
        var myOtherDevs = (await FetchDevicesAsync(imToken, myUserId, myUserId, false)).Where(d => d.tag != myDev).ToList();   // 自己的其他设备（收件回显）
        var targets = new List<(string userId, string tag, string pk)>();
        foreach (var d in peerDevs) targets.Add((peerId, d.tag, d.pk));
        foreach (var d in myOtherDevs) targets.Add((myUserId, d.tag, d.pk));
        // The single v2 format uses the bare peerId as the session id, which matches what
        // DecryptAsync loads for v2 on the receiving side.
        if (targets.Count == 1 && targets[0].userId == peerId) {                  // 对方只有 1 台设备且无自己设备：单消息格式（省位宽）
            var (h, iv, ct) = EncryptToDevice(peerId, targets[0].pk, myUserId, peerId, text);
            if (!string.IsNullOrEmpty(clientMsgIdForCache)) PtPut(clientMsgIdForCache, text);
            return new JsonObject { ["rentezoType"] = "secret", ["v"] = 2, ["dh"] = h.DhPublic, ["pn"] = h.PreviousChainLength, ["n"] = h.MessageNumber, ["iv"] = iv, ["ct"] = ct }.ToJsonString();
        }
        var msgs = new JsonArray();
        foreach (var t in targets) {
            // Each target gets its own session, header, IV and ciphertext. The receiver rebuilds
            // the session id as senderUserId + "#" + from-tag to find the matching state.
            var (h, iv, ct) = EncryptToDevice(t.userId + "#" + t.tag, t.pk, myUserId, t.userId, text);
            msgs.Add(new JsonObject { ["to"] = t.tag, ["dh"] = h.DhPublic, ["pn"] = h.PreviousChainLength, ["n"] = h.MessageNumber, ["iv"] = iv, ["ct"] = ct });
        }
        if (!string.IsNullOrEmpty(clientMsgIdForCache)) PtPut(clientMsgIdForCache, text);   // 发送方：记自己发的这条明文
        // "from" carries the sender's device tag, so a receiver can pick the session and look up
        // that device's static key.
        return new JsonObject { ["rentezoType"] = "secret", ["v"] = 3, ["from"] = myDev, ["msgs"] = msgs }.ToJsonString();
    }

    static (E2E2Core.Header h, string iv, string ct) EncryptToDevice(string sessId, string peerStaticB64, string myUserId, string peerUser, string text) {
        // A stored session is reused only if it has a sending chain. Otherwise a sender state is
        // started from the static-static root secret and the peer's public key.
        var st = LoadSess(sessId);
        if (st == null || st.ChainKeySending == null) st = E2E2Core.InitSender(E2E2Core.RootSecret(_myPriv!, _myPub!, peerStaticB64, myUserId, peerUser), peerStaticB64);
        var ad = E2E2Core.Ad(myUserId, peerUser);
        var (h, iv, ct) = E2E2Core.Encrypt(st, text, ad);
        // Encrypt advances st in place. Saving it afterwards lets the next message continue the
        // same chain instead of restarting from the root.
        SaveSess(sessId, st);
        return (h, iv, ct);
    }

    public static bool IsSecretPayload(string customData) {
        // Checks only the rentezoType marker; malformed JSON or a non-object payload returns
        // false.
        try { var o = JsonNode.Parse(customData)?.AsObject(); return (string?)o?["rentezoType"] == "secret"; } catch { return false; }
    }
    // {rentezoType:"secret",...}（v1/v2/v3）→ 明文；非加密或无法解开（解不开 = 消息不是给你的）返 null
    public static async Task<string?> DecryptAsync(string imToken, string myUserId, string peerId, string customData, string senderUserId, string clientMsgId) {
        JsonObject? obj; try { obj = JsonNode.Parse(customData)?.AsObject(); } catch { return null; }
        if (obj == null || (string?)obj["rentezoType"] != "secret") return null;
        // A payload without a "v" field is treated as legacy v1.
        var v = (int?)obj["v"] ?? 1;
        if (v == 3) {                                                            // per-device fanout：找发给自己设备的那条
            // The cache is checked first, so the sending device can read back text that
            // BuildSecretAsync stored under the same message id.
            var cachedP = PtGet(clientMsgId); if (cachedP != null) return cachedP;
            await EnsureKeysAsync(imToken, myUserId);
            var myDev = DeviceId();
            var senderDev = (string?)obj["from"] ?? "";
            if (senderUserId == myUserId && senderDev == myDev) return null;                    // 自己发的、给自己的会话解不了（本地缓存明文）
            var msgs = obj["msgs"]?.AsArray();
            // Picks only the entry addressed to this device's tag; entries for other devices are
            // ignored.
            var mine = msgs?.FirstOrDefault(m => (string?)m?["to"] == myDev);
            if (mine == null) return null;                                                      // 没发给本设备
            var sessId = senderUserId + "#" + senderDev;
            var ad = E2E2Core.Ad(myUserId, senderUserId);
            // Missing fields become empty strings or zero, so a malformed entry reaches Decrypt
            // and fails there, which returns null.
            var hdr = new E2E2Core.Header((string?)mine["dh"] ?? "", (int?)mine["pn"] ?? 0, (int?)mine["n"] ?? 0);
            var iv = (string?)mine["iv"] ?? ""; var ct = (string?)mine["ct"] ?? "";
            var st = LoadSess(sessId);
            if (st != null) {                                                                   // 已有会话：试解（正常稳态）；解不开 = 对方可能换钥了，下面重建
                // A failed Decrypt leaves st as it was, and st is saved only on success.
                try { var pt = E2E2Core.Decrypt(st, hdr, iv, ct, ad); SaveSess(sessId, st); PtPut(clientMsgId, pt); return pt; } catch { }
            }
            // The cached lookup is tried first and then a forced refresh. A rebuilt state replaces
            // the stored session only when decryption with it succeeds.
            foreach (var force in new[] { false, true }) {                                      // 首条进来 / 解不开 → 拿到对方发送设备的公钥，用这条消息的 ephemeral 重建接收端并解密
                var peerPubB64 = await DeviceKeyAsync(imToken, myUserId, senderUserId, senderDev, force);
                if (peerPubB64 == null) continue;
                // The receiver root comes from this device's static key and the sending device's
                // static key, and Decrypt then processes the header dh.
                var st2 = E2E2Core.InitReceiver(E2E2Core.RootSecret(_myPriv!, _myPub!, peerPubB64, myUserId, senderUserId), _myPriv!, _myPub!);
                try { var pt = E2E2Core.Decrypt(st2, hdr, iv, ct, ad); SaveSess(sessId, st2); PtPut(clientMsgId, pt); return pt; } catch { }
            }
            return null;
        }
        if (v == 2) {                                                            // Double Ratchet（单消息，1v1）
            var cachedP = PtGet(clientMsgId); if (cachedP != null) return cachedP;
            // A v2 payload from yourself was encrypted only for the peer, so the cached plaintext
            // is the only way to show it.
            if (senderUserId == myUserId) return null;                                          // 自己发的=给对方的那条，自己解不了（本地缓存明文）
            // The root uses the peer's first listed device key, the same key the sender would have
            // chosen in the single-device case.
            var r = await RootAsync(imToken, myUserId, peerId); if (r == null) return null;
            var hdr = new E2E2Core.Header((string?)obj["dh"] ?? "", (int?)obj["pn"] ?? 0, (int?)obj["n"] ?? 0);
            var iv = (string?)obj["iv"] ?? ""; var ct = (string?)obj["ct"] ?? "";
            var st = LoadSess(peerId);
            if (st != null) {
                try { var pt = E2E2Core.Decrypt(st, hdr, iv, ct, r.AssociatedData); SaveSess(peerId, st); PtPut(clientMsgId, pt); return pt; } catch { }   // 会话解不开 → 用 root 重建接收端再试
            }
            var st2 = E2E2Core.InitReceiver(r.SharedSecret, _myPriv!, _myPub!);
            try { var pt = E2E2Core.Decrypt(st2, hdr, iv, ct, r.AssociatedData); SaveSess(peerId, st2); PtPut(clientMsgId, pt); return pt; }
            catch { return null; }
        }
        {                                                                        // v1：旧 deriveKey fixed-IV（仅兼容旧数据）
            var r = await RootAsync(imToken, myUserId, peerId); if (r == null) return null;
            var (myX, myY) = SplitPubForV1(Unb64(_myPub!));
            var (peerX, peerY) = SplitPubForV1(Unb64(r.PeerB64));
            var prv = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = Unb64(_myPriv!), Q = new ECPoint { X = myX, Y = myY } };
            using var mine = ECDiffieHellman.Create(prv);
            var pub = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = peerX, Y = peerY } };
            using var theirs = ECDiffieHellman.Create(pub);
            var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
            // Ordinal sorting gives both sides the same string; for ids "bob" and "alice", both
            // get "alice:bob".
            var salt = string.Join(":", new[] { myUserId, peerId }.OrderBy(x => x, StringComparer.Ordinal));
            // In this HKDF overload, the fifth argument is the salt ("rentezo-e2e-v1") and the
            // sixth is the info ("e2e:" plus the sorted ids).
            var enc = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Encoding.UTF8.GetBytes("rentezo-e2e-v1"), Encoding.UTF8.GetBytes("e2e:" + salt));
            var combined = Unb64((string?)obj["ct"] ?? "");
            if (combined.Length < 16) return null;                                      // 不够 16 字节认证标签：别让 [..^16] 越界抛异常，直接当解不开
            var cipher = combined[..^16]; var tag = combined[^16..];
            var plain = new byte[cipher.Length];
            // A wrong key, altered data or a bad IV length throws inside Decrypt, and that is
            // reported as null.
            try { using var gcm = new AesGcm(enc, 16); gcm.Decrypt(Unb64((string?)obj["iv"] ?? ""), cipher, tag, plain); return Encoding.UTF8.GetString(plain); }
            catch { return null; }
        }
    }
    /// <summary>
    /// PeerB64 is kept so the v1 path can reuse the same peer key for raw ECDH.
    /// </summary>
    record Root(string SharedSecret, string AssociatedData, string PeerB64);
    static async Task<Root?> RootAsync(string imToken, string myUserId, string peerId) {
        await EnsureKeysAsync(imToken, myUserId);
        var peerB64 = await PeerKeyAsync(imToken, myUserId, peerId); if (peerB64 == null) return null;
        return new Root(E2E2Core.RootSecret(_myPriv!, _myPub!, peerB64, myUserId, peerId), E2E2Core.Ad(myUserId, peerId), peerB64);
    }
    static (byte[] x, byte[] y) SplitPubForV1(byte[] x963) {
        // Anything other than a 65-byte point starting with 0x04 throws. CallKeyAsync catches this
        // and returns null.
        if (x963.Length != 65 || x963[0] != 0x04) throw new CryptographicException("bad x963 point");
        return (x963[1..33], x963[33..65]);
    }

    public static async Task<bool> PeerHasKeysAsync(string imToken, string myUserId, string peerId)   // 对方是否有已上报公钥的设备
        => (await FetchDevicesAsync(imToken, myUserId, peerId, false)).Count > 0;

    // ========== 媒体 blob 加密：AES-256-GCM（随机 key/iv），仅 key/iv 入 E2E ==========
    public static (byte[] cipher, string keyB64, string ivB64) EncryptBlob(byte[] plain) {
        // A fresh random key for each blob means a random 12-byte IV is never reused under the
        // same key.
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16)) { gcm.Encrypt(iv, plain, cipher, tag); }
        // Output is ciphertext followed by the tag; for example, a 1000-byte input gives 1016
        // bytes.
        var combined = new byte[cipher.Length + 16];
        Buffer.BlockCopy(cipher, 0, combined, 0, cipher.Length);
        Buffer.BlockCopy(tag, 0, combined, cipher.Length, 16);
        return (combined, B64(key), B64(iv));
    }
    public static byte[] DecryptBlob(byte[] cipher, string keyB64, string ivB64) {
        // Unlike DecryptAsync, this throws rather than returning null, both here and when the tag
        // does not verify.
        if (cipher.Length < 16) throw new CryptographicException("cipher too short");
        var body = cipher[..^16]; var tag = cipher[^16..];   // GCM 认证标签固定 16 字节
        var plain = new byte[body.Length];
        using var gcm = new AesGcm(Unb64(keyB64), 16);
        gcm.Decrypt(Unb64(ivB64), body, tag, plain);
        return plain;
    }

    // ========== 加密"信封"（JSON 对象，带 kind 字段）==========
    public static Task<string?> BuildSecretEnvelopeAsync(string imToken, string myUserId, string peerId, JsonObject envelope, string? clientMsgIdForCache = null)
        => BuildSecretAsync(imToken, myUserId, peerId, envelope.ToJsonString(), clientMsgIdForCache);
    // 解出信封；非 secret 或解不开 → null；解出的不是带 kind 的 JSON → 当作 kind:text
    public static async Task<JsonObject?> DecryptEnvelopeAsync(string imToken, string myUserId, string peerId, string customData, string senderUserId, string clientMsgId) {
        var txt = await DecryptAsync(imToken, myUserId, peerId, customData, senderUserId, clientMsgId);
        if (txt == null) return null;
        // Only a JSON object that has a "kind" field passes through. Plain text such as "hi", and
        // JSON without kind such as {"a":1}, are wrapped as {"kind":"text","text":...}.
        try { var o = JsonNode.Parse(txt)?.AsObject(); if (o != null && o.ContainsKey("kind")) return o; } catch { }
        return new JsonObject { ["kind"] = "text", ["text"] = txt };
    }
    // 轮换密钥对（"更换密钥"）：丢弃旧 keypair + 所有 DR 会话，重钥 + 上报 + 清设备缓存
    public static async Task<string?> RotateKeysAsync(string imToken, string userId) {
        // Pins, warnings, the plaintext cache and the device id survive rotation; only the key
        // pair, all ratchet sessions and the device cache are dropped.
        LocalKv.Remove(KPriv); LocalKv.Remove(KPub);
        foreach (var k in LocalKv.KeysWithPrefix(SessPrefix)) LocalKv.Remove(k);
        _myPriv = null; _myPub = null; DevCache.Clear();
        // With memory and storage both cleared, EnsureKeysAsync generates a new pair and publishes
        // it under the unchanged device id.
        return await EnsureKeysAsync(imToken, userId);
    }
    // 1v1 通话密钥 = HKDF(本端 ECDH 共享, salt="rentezo-call-e2ee-v1", info="call:"+排序后双方 id+":"+roomId)，base64 返回给 UI 层
    public static async Task<string?> CallKeyAsync(string imToken, string myUserId, string peerId, string roomId) {
        // Any failure, including a malformed peer key, returns null instead of throwing.
        try {
            await EnsureKeysAsync(imToken, myUserId);
            var peerB64 = await PeerKeyAsync(imToken, myUserId, peerId); if (peerB64 == null) return null;
            var (myX, myY) = SplitPubForV1(Unb64(_myPub!));
            var (peerX, peerY) = SplitPubForV1(Unb64(peerB64));
            var prv = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = Unb64(_myPriv!), Q = new ECPoint { X = myX, Y = myY } };
            using var mine = ECDiffieHellman.Create(prv);
            var pub = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = peerX, Y = peerY } };
            using var theirs = ECDiffieHellman.Create(pub);
            var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
            var salt = string.Join(":", new[] { myUserId, peerId }.OrderBy(x => x, StringComparer.Ordinal));
            // Putting roomId in the HKDF info gives each call room its own key, even though the
            // ECDH secret between the two users stays the same.
            return B64(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Encoding.UTF8.GetBytes("rentezo-call-e2ee-v1"), Encoding.UTF8.GetBytes("call:" + salt + ":" + roomId)));
        } catch { return null; }
    }

    // 安全码（Signal 风格）：两人当前所有设备公钥集合的确定性 6 位数对（两边都拿到相同集合 ⇒ 算出相同码 ⇒ 口头核对防中间人）；对方无设备返 null
    public static async Task<string?> SafetyCodeAsync(string imToken, string myUserId, string peerId) {
        await EnsureKeysAsync(imToken, myUserId);
        // Both forced fetches refresh the device cache, and the fetch for the peer also runs
        // TofuCheck.
        var peer = (await FetchDevicesAsync(imToken, myUserId, peerId, force: true)).Select(x => x.pk).ToList();   // 强制刷新（核对前拿双方当前全部设备公钥，不靠缓存）
        if (peer.Count == 0) return null;
        var mine = (await FetchDevicesAsync(imToken, myUserId, myUserId, force: true)).Select(x => x.pk).ToList();
        // The set removes duplicates, so your own key counts once even when the server already
        // lists it.
        var set = new HashSet<string>(mine) { _myPub! };
        foreach (var pk in peer) set.Add(pk);
        // Sorting makes the result independent of server order, so both sides hash the same string
        // when they see the same keys.
        var joined = string.Join("|", set.OrderBy(x => x, StringComparer.Ordinal));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // Reads four hash bytes as a big-endian 32-bit value.
        uint Word(int o) => ((uint)hash[o] << 24) | ((uint)hash[o + 1] << 16) | ((uint)hash[o + 2] << 8) | hash[o + 3];
        // Each word is reduced modulo 1,000,000 and zero-padded; for example, 1234567 gives
        // "234567" and 42 gives "000042".
        return $"{Word(0) % 1000000:D6} {Word(4) % 1000000:D6}";
    }
}
