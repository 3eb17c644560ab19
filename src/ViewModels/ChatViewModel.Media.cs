using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

// Media (uploaded with Net.UploadBytesAsync, sent as the SDK's message by URL), secret chat over E2E
// (envelopes; media encrypted with EncryptBlob, its key and iv inside the envelope) and view-once.
public sealed partial class ChatViewModel
{
    [ObservableProperty] private bool secretMode;
    [ObservableProperty] private bool peerKeyChanged;
    [ObservableProperty] private string safetyCode = "";

    partial void OnSecretModeChanged(bool value)
    {
        if (value) _ = CheckPeerKeysAsync();
    }

    /// <summary>Secret mode needs a peer with published keys; without them it turns itself off.</summary>
    async Task CheckPeerKeysAsync()
    {
        try
        {
            if (!IsGroup && await E2E.E2E.PeerHasKeysAsync(MyToken, MyUserId, PeerId)) return;
            Toast = Localization.Localize("secretNotEnabledShort");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
        SecretMode = false;
    }

    void OnKeyChanged(string userId)
    {
        if (userId == PeerId) Post(() => PeerKeyChanged = E2E.E2E.KeyChanged(PeerId));
    }

    /// <summary>The safety code both sides compare aloud; a forced key refresh, so it can also flag a changed key.</summary>
    [RelayCommand]
    private async Task ShowSafetyCodeAsync()
    {
        try
        {
            SafetyCode = await E2E.E2E.SafetyCodeAsync(MyToken, MyUserId, PeerId) ?? "";
            if (SafetyCode.Length == 0) Toast = Localization.Localize("secretNotEnabled");
            PeerKeyChanged = E2E.E2E.KeyChanged(PeerId);
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    [RelayCommand]
    private async Task AcceptNewKeysAsync()
    {
        try
        {
            await E2E.E2E.AcceptNewKeysAsync(MyToken, MyUserId, PeerId);
            PeerKeyChanged = false;
            Toast = Localization.Localize("acceptedNewKeys");
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public JsonObject? SecretEnvelopeOf(ChatMessage m) => m.Envelope;

    // ===== media =====

    [RelayCommand]
    public Task SendImageAsync(string path) => SendMediaAsync(path, "image", RetryPayload.KindImage, 0);

    [RelayCommand]
    public Task SendVideoAsync(string path) => SendMediaAsync(path, "video", RetryPayload.KindVideo, 0);

    [RelayCommand]
    public Task SendFileAsync(string path) => SendMediaAsync(path, "file", RetryPayload.KindFile, 0);

    /// <summary>A recording of <paramref name="seconds"/> seconds (VoiceRecorder.StopAsync gives both).</summary>
    public Task SendVoiceAsync(string path, int seconds = 0) => SendMediaAsync(path, "voice", RetryPayload.KindVoice, seconds);

    /// <summary>Uploads a file (encrypted in secret mode) under a bubble showing the progress, then sends it by URL.</summary>
    async Task SendMediaAsync(string path, string kind, int retryKind, long seconds)
    {
        bool secret = SecretMode && !IsGroup;
        var name = Path.GetFileName(path);
        var ext = Path.GetExtension(path);
        var retry = new RetryPayload { Kind = retryKind, TempFile = path, Duration = seconds };
        var m = new ChatMessage
        {
            ClientMsgId = "local-" + Guid.NewGuid().ToString("N"), SenderId = MyUserId, IsMine = true, MyUserId = MyUserId,
            InGroup = IsGroup, Kind = kind, MediaUrl = path, FileName = name, Duration = seconds, IsSecret = secret,
            SendTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Status = 1, Progress = 0,
        };
        Append(m);
        string url;
        long size;
        string? key = null, iv = null;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            size = bytes.Length;
            if (secret) (bytes, key, iv) = E2E.E2E.EncryptBlob(bytes);
            url = await Net.UploadBytesAsync(bytes, Guid.NewGuid().ToString("N") + ext, MyToken, MyUserId);
        }
        catch (Exception ex)
        {
            m.Progress = null;
            m.Retry = retry with { Bubble = m };
            m.Status = 3;
            Toast = Localization.FormatText("sendFailed", ex.Message);
            return;
        }
        m.Progress = null;
        m.MediaUrl = url;
        try
        {
            if (secret)
            {
                var env = new JsonObject
                {
                    ["kind"] = kind, ["url"] = url, ["key"] = key, ["iv"] = iv, ["fileName"] = name, ["duration"] = seconds,
                };
                await SendSecretAsync(env, retry, m);
                return;
            }
            var im = IMService.Shared;
            var json = kind switch
            {
                "image" => im.CreateImageMessageByUrl(url, path, 0, 0, size, ext.TrimStart('.')),
                "voice" => WithUrl(im.CreateSoundMessage(path, seconds * 1000), "soundElem", "sourceUrl", url),
                "video" => WithUrl(im.CreateVideoMessage(path, ext.TrimStart('.'), seconds * 1000, ""), "videoElem", "videoUrl", url),
                _ => im.CreateFileMessageByUrl(url, name, size, path),
            };
            await SendBuiltAsync(json, retry, m);
        }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>The SDK builds sound and video messages from a local path: the uploaded URL goes into its element.</summary>
    static string WithUrl(string json, string elem, string field, string url)
    {
        var o = JsonNode.Parse(json) as JsonObject ?? [];
        if (o[elem] is not JsonObject e) o[elem] = e = [];
        e[field] = url;
        return o.ToJsonString();
    }

    /// <summary>
    /// A pasted image: uploaded now, its URL returned for SendImageB64Async ("eimg:" + URL). In secret
    /// mode nothing goes out in clear: the bytes wait in a temporary file, whose path is returned instead.
    /// </summary>
    public async Task<string?> UploadImageBytesToCloudAsync(byte[] bytes, string fileName)
    {
        try
        {
            if (SecretMode && !IsGroup) return SaveTemp(bytes, fileName);
            return await Net.UploadBytesAsync(bytes, Guid.NewGuid().ToString("N") + Path.GetExtension(fileName), MyToken, MyUserId);
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("sendFailed", ex.Message);
            return null;
        }
    }

    /// <summary>Sends a pasted image: <paramref name="tag"/> is "eimg:" and what UploadImageBytesToCloudAsync returned.</summary>
    public async Task SendImageB64Async(string b64, string tag)
    {
        var where = tag.StartsWith("eimg:", StringComparison.Ordinal) ? tag[5..] : tag;
        if (File.Exists(where)) { await SendImageAsync(where); return; }
        try
        {
            var bytes = Convert.FromBase64String(b64);
            var json = IMService.Shared.CreateImageMessageByUrl(where, "", 0, 0, bytes.Length, "png");
            await SendBuiltAsync(json, new RetryPayload { Kind = RetryPayload.KindImage, TempFile = SaveTemp(bytes, "paste.png") });
        }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    static string SaveTemp(byte[] bytes, string fileName)
    {
        var path = Path.Combine(Path.GetTempPath(), "rentezo_" + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(fileName));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Downloads a secret bubble's media and decrypts it to a temporary file; null when that fails.</summary>
    public async Task<string?> DecryptMediaToTempAsync(ChatMessage m)
    {
        try
        {
            if (m.Envelope is not { } env) throw new InvalidOperationException(Localization.Localize("secretUndecryptable"));
            var plain = E2E.E2E.DecryptBlob(await Net.DownloadBytesAsync(m.MediaUrl), (string?)env["key"] ?? "", (string?)env["iv"] ?? "");
            var ext = Path.GetExtension(m.FileName);
            var path = Path.Combine(Path.GetTempPath(), "rentezo_" + m.ClientMsgId + (ext.Length > 0 ? ext : ".bin"));
            await File.WriteAllBytesAsync(path, plain);
            return path;
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("decryptMediaFailed", ex.Message);
            return null;
        }
    }

    // ===== view-once =====

    /// <summary>
    /// Sends a picture or video to be seen once (<paramref name="ttl"/> 0) or until <paramref name="ttl"/>
    /// seconds have passed (rentezoType "viewonce"; an envelope in secret mode).
    /// </summary>
    public async Task SendViewOnceAsync(string path, string kind = "image", long ttl = 0)
    {
        try
        {
            bool secret = SecretMode && !IsGroup;
            var bytes = await File.ReadAllBytesAsync(path);
            string? key = null, iv = null;
            if (secret) (bytes, key, iv) = E2E.E2E.EncryptBlob(bytes);
            var url = await Net.UploadBytesAsync(bytes, Guid.NewGuid().ToString("N") + Path.GetExtension(path), MyToken, MyUserId);
            var payload = new JsonObject
            {
                ["rentezoType"] = "viewonce", ["mediaType"] = kind, ["url"] = url, ["fileName"] = Path.GetFileName(path), ["ttl"] = ttl,
                ["expireAt"] = ttl > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ttl * 1000 : 0,
            };
            if (secret) { payload["key"] = key; payload["iv"] = iv; }
            await SendCustomAsync(payload);
        }
        catch (Exception ex) { Toast = Localization.FormatText("sendFailed", ex.Message); }
    }

    /// <summary>
    /// Seconds until a view-once bubble destroys itself: the time left of a timed one, 0 for one that
    /// goes when it is closed; null (no task) for any other bubble.
    /// </summary>
    public Task<int?>? CreateOrOpenViewOnceCountdownAsync(ChatMessage m) =>
        !m.IsViewOnce ? null
        : Task.FromResult<int?>(m.ExpireAt > 0 ? (int)Math.Max(0, (m.ExpireAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000) : 0);

    /// <summary>The receiver has seen a view-once message: the bridge records the burn and it leaves this device.</summary>
    public async Task BurnViewOnceAsync(ChatMessage m)
    {
        if (m.IsMine || m.IsBurned) return;
        try
        {
            await BridgeApi.ViewOnceBurnAsync(MyToken, MyUserId, ConversationId, m.Seq);
            try { await IMService.Shared.DeleteMessageAsync(ConversationId, m.ClientMsgId); } catch { }
            m.IsBurned = true;
            m.ViewOnceExpiredBox = true;
            m.MediaUrl = "";
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    /// <summary>A view-once countdown ran out: my own message is revoked for both sides, another's burned.</summary>
    public Task DestroyMessageEverywhereAsync(ChatMessage m) => m.IsMine ? RevokeAsync(m) : BurnViewOnceAsync(m);
}
