/*
 * Runs a double-ratchet style encrypted session over P-256 ECDH, HKDF-SHA256, HMAC-SHA256 chain
 * steps and AES-GCM, with every key kept as a base64 string. Both sides compute the same root
 * secret with RootSecret and the same associated data with Ad. The sender then starts from
 * InitSender and the receiver from InitReceiver, each getting a mutable State. Encrypt advances
 * the sending chain and returns a Header with the ciphertext. Decrypt reads that header to either
 * use a stored skipped key, perform a DH ratchet step when the peer's key changes, or advance the
 * receiving chain.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenteZo.E2E;

/// <summary>双棘轮核心。</summary>
public static class E2E2Core
{
    /// <summary>
    /// Largest gap allowed within one receiving chain, and also the number of skipped keys kept
    /// after pruning.
    /// </summary>
    public const int MaxSkip = 64;

    // ---------- 基础 ----------
    private static string B64(byte[] d) => Convert.ToBase64String(d);
    /// <summary>
    /// Null or empty input yields an empty array rather than an exception.
    /// </summary>
    private static byte[] Unb64(string? s) => string.IsNullOrEmpty(s) ? Array.Empty<byte>() : Convert.FromBase64String(s);

    private static (byte[] x, byte[] y) SplitX963(byte[] x963)
    {
        // Accepts only the 65-byte uncompressed form: a 0x04 prefix, then a 32-byte X and a
        // 32-byte Y.
        if (x963.Length != 65 || x963[0] != 0x04) throw new CryptographicException("bad x963 point");
        return (x963[1..33], x963[33..65]);
    }
    private static byte[] JoinX963(byte[] x, byte[] y)
    {
        var o = new byte[65]; o[0] = 0x04;
        Buffer.BlockCopy(x, 0, o, 1, 32);
        Buffer.BlockCopy(y, 0, o, 33, 32);
        return o;
    }

    /// <summary>P-256 ECDH → 32 字节原始共享密钥。</summary>
    private static byte[] Ecdh(byte[] myPrivD, byte[] myPubX963, byte[] peerPubX963)
    {
        // ECParameters takes the public point alongside D, so the caller must pass its own public
        // key as well as the private scalar.
        var (mx, my) = SplitX963(myPubX963);
        var (px, py) = SplitX963(peerPubX963);
        using var a = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = myPrivD,
            Q = new ECPoint { X = mx, Y = my },
        });
        using var b = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = px, Y = py },
        });
        return a.DeriveRawSecretAgreement(b.PublicKey);
    }

    private static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int len)
    {
        var inf = Encoding.UTF8.GetBytes(info);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, len, salt, inf);
    }
    private static byte[] Hmac(byte[] key, byte b) => HMACSHA256.HashData(key, new[] { b });

    private static (string rk, string ck) KdfRk(string rkB64, byte[] dhOut)
    {
        // The old root key is the HKDF salt and the DH output the input key. The 64 bytes are
        // split into a new root key (first 32) and a new chain key (last 32).
        var o = Hkdf(dhOut, Unb64(rkB64), "rentezo-e2e-v2-rk", 64);
        return (B64(o[..32]), B64(o[32..]));
    }
    private static (string mk, string ckNext) KdfCk(string ckB64)
    {
        var ck = Unb64(ckB64);
        // The message key is HMAC(ck, 0x01) and the next chain key is HMAC(ck, 0x02), so one chain
        // step yields both.
        return (B64(Hmac(ck, 0x01)), B64(Hmac(ck, 0x02)));
    }

    // ---------- 密钥对 ----------
    public static (string privRaw, string pubB64) GenRatchetPair()
    {
        using var e = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var p = e.ExportParameters(true);
        return (B64(p.D!), B64(JoinX963(p.Q.X!, p.Q.Y!)));
    }

    // ---------- 握手派生 ----------
    public static string RootSecret(string myPrivRaw, string myPubB64, string peerStaticPubB64,
                                    string myId, string peerId)
    {
        var dh = Ecdh(Unb64(myPrivRaw), Unb64(myPubB64), Unb64(peerStaticPubB64));
        // Sorting the two ids ordinally gives both sides the same info string whichever way round
        // they call it. For example, ids "b" and "a" always give "sk:a:b".
        string lo = new[] { myId, peerId }.OrderBy(x => x, StringComparer.Ordinal).First();
        string hi = new[] { myId, peerId }.OrderBy(x => x, StringComparer.Ordinal).Last();
        return B64(Hkdf(dh, Encoding.UTF8.GetBytes("rentezo-e2e-v2"), "sk:" + lo + ":" + hi, 32));
    }

    public static string Ad(string myId, string peerId)
    {
        string lo = new[] { myId, peerId }.OrderBy(x => x, StringComparer.Ordinal).First();
        string hi = new[] { myId, peerId }.OrderBy(x => x, StringComparer.Ordinal).Last();
        return "rentezo-e2e-v2:" + lo + ":" + hi;
    }

    // ---------- State ----------
    public sealed class State
    {
        public string RootKey { get; set; } = "";
        public string DhPriv { get; set; } = "";
        public string DhPub { get; set; } = "";
        public string? ChainKeySending { get; set; }
        public string? ChainKeyReceiving { get; set; }
        public string? PeerDh { get; set; }
        public int SendCount { get; set; }
        public int ReceiveCount { get; set; }
        public int PreviousSendCount { get; set; }
        /// <summary>
        /// Skipped message keys are indexed by the peer's DH public key and message number, so a
        /// late message from an earlier chain can still be decrypted.
        /// </summary>
        public Dictionary<string, string> Skipped { get; set; } = new(); // "<dh>|<n>" -> mk

        // Decrypt puts a session back with this when a message fails, so nothing of it is spent.
        internal void CopyFrom(State o)
        {
            RootKey = o.RootKey; DhPriv = o.DhPriv; DhPub = o.DhPub; ChainKeySending = o.ChainKeySending; ChainKeyReceiving = o.ChainKeyReceiving;
            PeerDh = o.PeerDh; SendCount = o.SendCount; ReceiveCount = o.ReceiveCount; PreviousSendCount = o.PreviousSendCount; Skipped = new(o.Skipped);
        }
    }

    /// <summary>发送侧初始化：以对方静态公钥派生发送链。</summary>
    public static State InitSender(string sk, string peerStaticPubB64)
    {
        var (ratchetPriv, ratchetPub) = GenRatchetPair();
        // The sender's fresh ratchet key is paired with the peer's static key. The receiver, whose
        // DhPriv starts as that static private key, reaches the same DH output on its first
        // ratchet step in Decrypt.
        var d = KdfRk(sk, Ecdh(Unb64(ratchetPriv), Unb64(ratchetPub), Unb64(peerStaticPubB64)));
        return new State { RootKey = d.rk, ChainKeySending = d.ck, ChainKeyReceiving = null, DhPriv = ratchetPriv, DhPub = ratchetPub, PeerDh = peerStaticPubB64, SendCount = 0, ReceiveCount = 0, PreviousSendCount = 0 };
    }

    public static State InitReceiver(string sk, string myStaticPrivRaw, string myStaticPubB64)
        => new() { RootKey = sk, ChainKeySending = null, ChainKeyReceiving = null, DhPriv = myStaticPrivRaw, DhPub = myStaticPubB64, PeerDh = null, SendCount = 0, ReceiveCount = 0, PreviousSendCount = 0 };

    public static (Header h, string iv, string ct) Encrypt(State state, string plaintext, string ad)
    {
        // A receiver state has no sending chain until its first DH step: nothing is encrypted without one.
        var (mk, nextCk) = KdfCk(state.ChainKeySending ?? throw new InvalidOperationException("no sending chain"));
        state.ChainKeySending = nextCk;
        // The header carries the count before the increment, so the first message on a chain is
        // number 0.
        var h = new Header(state.DhPub, state.PreviousSendCount, state.SendCount);
        state.SendCount++;
        var (iv, ct) = AesEnc(mk, plaintext, ad);
        return (h, iv, ct);
    }

    private static void SkipKeys(State state, int until)
    {
        // With no receiving chain (a receiver's very first message) there is nothing to skip over.
        if (state.ChainKeyReceiving == null) return;
        // For example, with ReceiveCount 3, an until of 67 derives and stores 64 keys, while 68
        // throws.
        if (state.ReceiveCount + MaxSkip < until) throw new InvalidOperationException("too many skipped");
        while (state.ReceiveCount < until)
        {
            var (mk, nextCk) = KdfCk(state.ChainKeyReceiving);
            state.ChainKeyReceiving = nextCk;
            state.Skipped[$"{state.PeerDh}|{state.ReceiveCount}"] = mk;
            state.ReceiveCount++;
        }
        if (state.Skipped.Count > 128)
        {
            // Once more than 128 keys are stored, only the 64 entries that come last in the
            // dictionary's enumeration are kept.
            var keep = state.Skipped.Keys.Skip(Math.Max(0, state.Skipped.Count - MaxSkip)).ToHashSet();
            foreach (var k in state.Skipped.Keys.Where(k => !keep.Contains(k)).ToList())
                state.Skipped.Remove(k);
        }
    }

    public static string Decrypt(State state, Header h, string ivB64, string ctB64, string ad)
    {
        // A message that fails (forged, corrupted or replayed) leaves the session as it was: the
        // ratchet steps and keys taken for it are put back.
        var before = new State(); before.CopyFrom(state);
        try
        {
            // A stored key is used once and removed, so a second copy of the same message fails.
            var skipKey = $"{h.DhPublic}|{h.MessageNumber}";
            if (state.Skipped.TryGetValue(skipKey, out var skipped))
            {
                state.Skipped.Remove(skipKey);
                return AesDec(skipped, ivB64, ctB64, ad);
            }
            if (h.DhPublic != state.PeerDh)
            {
                // First stores the remaining keys of the old receiving chain up to the count the
                // peer reports having sent on it.
                SkipKeys(state, h.PreviousChainLength);
                // Receiving step: our current ratchet private key with the peer's new key gives
                // the new receiving chain.
                var d1 = KdfRk(state.RootKey, Ecdh(Unb64(state.DhPriv), Unb64(state.DhPub), Unb64(h.DhPublic)));
                state.RootKey = d1.rk; state.ChainKeyReceiving = d1.ck;
                // The sent count is moved into PreviousSendCount so the next outgoing header tells
                // the peer how long our finished sending chain was.
                state.PeerDh = h.DhPublic; state.PreviousSendCount = state.SendCount; state.SendCount = 0; state.ReceiveCount = 0;
                var (npPriv, npPub) = GenRatchetPair();
                // Sending step: a fresh pair combined with the peer's new key gives the next root
                // key and sending chain.
                var d2 = KdfRk(state.RootKey, Ecdh(Unb64(npPriv), Unb64(npPub), Unb64(h.DhPublic)));
                state.RootKey = d2.rk; state.ChainKeySending = d2.ck; state.DhPriv = npPriv; state.DhPub = npPub;
            }
            // Covers gaps inside the current chain, both after a ratchet step and within an
            // unchanged one.
            SkipKeys(state, h.MessageNumber);
            // No receiving chain (a sender that has heard nothing yet) decrypts nothing.
            var (mk, nextCk) = KdfCk(state.ChainKeyReceiving ?? throw new CryptographicException("no receiving chain"));
            state.ChainKeyReceiving = nextCk; state.ReceiveCount++;
            return AesDec(mk, ivB64, ctB64, ad);
        }
        catch { state.CopyFrom(before); throw; }
    }

    private static (string iv, string ct) AesEnc(string mkB64, string plaintext, string ad)
    {
        // A fresh random 12-byte nonce is generated per message; each message key is also used
        // only once.
        var iv = RandomNumberGenerator.GetBytes(12);
        var pt = Encoding.UTF8.GetBytes(plaintext);
        var ct = new byte[pt.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(Unb64(mkB64), 16);
        gcm.Encrypt(iv, pt, ct, tag, Encoding.UTF8.GetBytes(ad));
        // The output is the ciphertext followed by the 16-byte tag, which is the layout AesDec
        // expects.
        var outP = new byte[ct.Length + 16];
        Buffer.BlockCopy(ct, 0, outP, 0, ct.Length);
        Buffer.BlockCopy(tag, 0, outP, ct.Length, 16);
        return (B64(iv), B64(outP));
    }

    private static string AesDec(string mkB64, string ivB64, string ctB64, string ad)
    {
        var data = Unb64(ctB64);
        // Even empty plaintext produces 16 bytes, the tag alone; anything shorter cannot be valid.
        if (data.Length < 16) throw new CryptographicException("ciphertext too short");
        var ct = data[..^16];
        var tag = data[^16..];
        var pt = new byte[ct.Length];
        using var gcm = new AesGcm(Unb64(mkB64), 16);
        // A wrong key, IV, ad or tag throws here, which in Decrypt rolls the State back.
        gcm.Decrypt(Unb64(ivB64), ct, tag, pt, Encoding.UTF8.GetBytes(ad));
        return Encoding.UTF8.GetString(pt);
    }

    // ---------- Header ----------
    public sealed record Header(string DhPublic, int PreviousChainLength, int MessageNumber);
}
