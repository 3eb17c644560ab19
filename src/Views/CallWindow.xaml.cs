/*
 * Runs the visible side of a voice or video call, while the media itself runs in a WebView2 page
 * loaded from local files under a virtual host name. The constructor fills in the peer info,
 * starts the ringtone and pulse animation, and starts WebView2 setup without waiting for it.
 * Control commands go to the page as small JSON messages, and the page's JSON replies are parsed
 * in the event handler and then handled on the window's dispatcher queue. The page must report
 * "ready" and the service must call OnCallActive before "join" is sent, and these two may happen
 * in either order. Closing the window tells the service only when the user closed it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using RenteZo.Call;
using RenteZo.Data;
using WinMedia = Windows.Media;

namespace RenteZo.Views;

/// <summary>
/// 通话窗口(视频/语音通话):通话页在 WebView2 里跑 livekit-client(call.html + call.js),
/// 本窗口负责呼叫状态 UI、信令与控制条;窗口关闭即挂断。
/// </summary>
public sealed partial class CallWindow : Window
{
    private readonly CallSession _session;
    private readonly CallService _service;
    /// <summary>
    /// Dispatcher queue of the thread that built the window; web-message handling and the call
    /// clock timer both run through it.
    /// </summary>
    private readonly DispatcherQueue _dq;

    private void SizeWindow()
    {
        // 任务栏/标题栏图标
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "brand", "app.ico")); }
        catch { }
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            // The window is capped at 920x640 and kept 120 px smaller than the work area, then
            // centred; a 1366x728 work area gives 920x608 placed at (223, 60) from the work area's
            // corner.
            int w = Math.Min(920, area.WorkArea.Width - 120);
            int h = Math.Min(640, area.WorkArea.Height - 120);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                area.WorkArea.X + (area.WorkArea.Width - w) / 2,
                area.WorkArea.Y + (area.WorkArea.Height - h) / 2, w, h));
        }
        catch { /* 尺寸设置失败不影响通话 */ }
    }
    /// <summary>
    /// Set just before Close() in CloseFromService, so the Closed handler does not report a user
    /// hang-up back to the service.
    /// </summary>
    private bool _closingFromService;
    /// <summary>
    /// _webReady is set by the page's "ready" message; _pendingJoin marks that the call went active
    /// before that, so the join is sent on "ready" instead.
    /// </summary>
    private bool _webReady;
    private bool _pendingJoin;
    private bool _micOn = true;
    /// <summary>
    /// The camera starts off and is switched on only for video calls in OnCallActive; _shareOn only
    /// mirrors the page's shareState reports.
    /// </summary>
    private bool _camOn;
    private bool _shareOn;
    private WinMedia.Playback.MediaPlayer? _ring;
    private DispatcherQueueTimer? _clock;
    private int _elapsedSec;

    public CallWindow(CallSession session, CallService service)
    {
        _session = session;
        _service = service;
        InitializeComponent();
        if (Content is FrameworkElement feRoot) ThemeService.RegisterRoot(feRoot);
        _dq = DispatcherQueue.GetForCurrentThread();
        Title = Localization.Localize("callWindowTitle");
        SizeWindow();

        HeaderName.Text = session.PeerName;
        RingName.Text = session.PeerName;
        HeaderAvatar.DisplayName = session.PeerName;
        RingAvatar.DisplayName = session.PeerName;
        HeaderAvatar.ProfilePicture = UiHelper.Img(session.PeerFace);
        RingAvatar.ProfilePicture = UiHelper.Img(session.PeerFace);

        // A group video call gives the localized group prefix followed by the video-call text; a
        // one-to-one voice call gives only the voice-call text.
        string kind = (session.IsGroup ? Localization.Localize("groupPrefix") : "") + Localization.Localize(session.CallType == "video" ? "videoCall" : "voiceCall");
        if (session.Outgoing)
        {
            // Outgoing group calls show a fixed "creating" text, while other outgoing calls show
            // the call kind; only incoming calls get the Accept button.
            HeaderStatus.Text = RingStatus.Text = session.IsGroup ? Localization.Localize("creatingGroupCall") : Localization.FormatText("callingOut", kind);
        }
        else
        {
            HeaderStatus.Text = RingStatus.Text = Localization.FormatText(session.IsGroup ? "inviteJoinCall" : "inviteCall", kind);
            BtnAccept.Visibility = Visibility.Visible;
        }
        // The ring and pulse keep running until OnCallActive stops them or the window closes.
        StartRing();
        PulseAnim.Begin();

        // 按钮按下微缩
        Effects.AttachPressScale(BtnAccept, 0.92f);
        Effects.AttachPressScale(BtnMic, 0.92f);
        Effects.AttachPressScale(BtnCam, 0.92f);
        Effects.AttachPressScale(BtnShare, 0.92f);
        Effects.AttachPressScale(BtnDevices, 0.92f);
        Effects.AttachPressScale(BtnEnd, 0.92f);

        // Ring and clock are stopped on every close; the service hears about it only when the
        // close did not come from CloseFromService.
        Closed += (_, _) =>
        {
            StopRing();
            StopClock();
            if (!_closingFromService) _service.OnWindowClosedByUser();
        };

        // Not awaited; InitWebAsync catches its own failures and shows them in the header.
        _ = InitWebAsync();
    }

    /// <summary>WebView2 用户数据放 LocalAppData 下(需要 Edge WebView2 Runtime)。</summary>
    private async System.Threading.Tasks.Task InitWebAsync()
    {
        try
        {
            // The WebView2 profile lives in a fixed folder under LocalAppData, so it is shared by
            // every call window.
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteZo", "webview");
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateWithOptionsAsync(null, dataDir,
                new CoreWebView2EnvironmentOptions
                {
                    // 媒体需要无用户手势即可自动播放
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
                });
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // 摄像头/麦克风授权自动放行
            core.PermissionRequested += (_, e) =>
            {
                // Only camera and microphone requests are granted; any other permission kind is
                // left in its default state.
                if (e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            // call.html / call.js 等本地资源走虚拟域,映射到 Assets/call 目录
            core.SetVirtualHostNameToFolderMapping("call.rentezo",
                Path.Combine(AppContext.BaseDirectory, "Assets", "call"),
                CoreWebView2HostResourceAccessKind.Allow);
            // The handler is attached before Navigate, so the page's early "ready" message cannot
            // arrive unheard.
            core.WebMessageReceived += OnWebMessage;
            core.Navigate("https://call.rentezo/call.html");
        }
        catch (Exception e)
        {
            HeaderStatus.Text = Localization.FormatText("mediaInitFailed", e.Message);
        }
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? msg;
        // Input that is not valid JSON, or is not a JSON object, is dropped without any reaction.
        try { msg = JsonNode.Parse(e.WebMessageAsJson)?.AsObject(); } catch { return; }
        // A message with no "type" becomes "", which matches no case and does nothing.
        string type = (string?)msg?["type"] ?? "";
        _ = _dq.TryEnqueue(() =>
        {
            switch (type)
            {
                case "ready":
                    _webReady = true;
                    // If OnCallActive has already run, the deferred join goes out now.
                    if (_pendingJoin) PostJoin();
                    break;
                case "connected":
                    HeaderStatus.Text = Localization.Localize(_session.E2eeKey != null ? "connectedE2ee" : "connected");
                    break;
                case "camFailed":
                    _camOn = false;
                    UpdateControlVisuals();
                    HeaderStatus.Text = Localization.Localize("camUnavailable");
                    break;
                case "shareState":
                    // Sharing counts as on only when "on" is literally true; the button, disabled
                    // in OnToggleShare, is enabled again here.
                    _shareOn = (bool?)msg?["on"] == true;
                    BtnShare.IsEnabled = true;
                    UpdateControlVisuals();
                    // Any "message" field, whatever its value, shows the not-started text.
                    if (msg!["message"] != null) HeaderStatus.Text = Localization.Localize("screenShareNotStarted");
                    break;
                case "devices":
                    if (msg == null) break;
                    ShowDeviceMenu(msg["devices"] as JsonArray);
                    break;
                case "deviceSet":
                    HeaderStatus.Text = Localization.Localize("audioSwitched");
                    break;
                // Both the peer leaving and the page's own disconnect end the call through the
                // service with a null argument.
                case "peerLeft":
                case "disconnected":
                    _service.End(null);
                    break;
                case "error":
                    HeaderStatus.Text = Localization.FormatText("mediaConnectFailed", (string?)msg?["message"] ?? "");
                    _service.End(null);
                    break;
            }
        });
    }

    /// <summary>
    /// Converts the session's ICE servers into the shape the page receives in "join"; username and
    /// credential are left out when empty.
    /// </summary>
    private void PostJoin()
    {
        var ice = new JsonArray();
        foreach (var s in _session.IceServers)
        {
            var urls = new JsonArray();
            foreach (var u in s.Urls) urls.Add(u);
            var server = new JsonObject { ["urls"] = urls };
            if (!string.IsNullOrEmpty(s.Username)) server["username"] = s.Username;
            if (!string.IsNullOrEmpty(s.Credential)) server["credential"] = s.Credential;
            ice.Add(server);
        }
        var join = new JsonObject
        {
            ["type"] = "join",
            ["wsUrl"] = _session.WsUrl,
            ["token"] = _session.LkToken,
            ["callType"] = _session.CallType,
            ["iceServers"] = ice,
        };
        // The "e2eeKey" field is added only when a key exists, so its absence is how the page
        // learns the call is unencrypted.
        if (!string.IsNullOrEmpty(_session.E2eeKey)) join["e2eeKey"] = _session.E2eeKey!;
        // The message is dropped if CoreWebView2 does not exist yet; callers send only after
        // _webReady, which needs the page to be loaded.
        Web.CoreWebView2?.PostWebMessageAsJson(join.ToJsonString());
    }

    private void PostToWeb(string json) => Web.CoreWebView2?.PostWebMessageAsJson(json);

    // —— CallService 回调(UI 线程)——————————————

    public void OnRingingOut() => HeaderStatus.Text = RingStatus.Text = Localization.Localize("waitingAnswer");

    public void OnCallActive()
    {
        // The lock mark follows the same null test as the "connectedE2ee" status.
        if (_session.E2eeKey != null) HeaderName.Text = _session.PeerName + " 🔒";
        StopRing();
        PulseAnim.Stop();
        RingPanel.Visibility = Visibility.Collapsed;
        Web.Visibility = Visibility.Visible;
        BtnAccept.Visibility = Visibility.Collapsed;
        BtnMic.Visibility = Visibility.Visible;
        if (_session.CallType == "video")
        {
            _camOn = true;
            BtnCam.Visibility = Visibility.Visible;
        }
        // Screen sharing is offered only in one-to-one calls; the camera button appears only for
        // video.
        if (!_session.IsGroup) BtnShare.Visibility = Visibility.Visible;
        BtnDevices.Visibility = Visibility.Visible;
        UpdateControlVisuals();
        HeaderStatus.Text = Localization.Localize("connecting");
        // The clock ticks overwrite HeaderStatus every second, replacing the "connecting" text and
        // later status texts.
        StartClock();

        if (_webReady) PostJoin();
        else _pendingJoin = true;
    }

    /// <summary>通话先结束但还没拿到 callId:只显示原因。</summary>
    public void ShowEndReason(string reason) => HeaderStatus.Text = reason;

    /// <summary>通话已结束,关闭窗口(不再回调 Service,避免递归)。</summary>
    public void CloseFromService()
    {
        _closingFromService = true;
        // The leave notice is best effort; the window closes even if posting throws.
        try { PostToWeb("{\"type\":\"leave\"}"); } catch { }
        Close();
    }

    // —— 控制条按钮 ——————————————

    private async void OnAccept(object sender, RoutedEventArgs e)
    {
        // Disabled first, so a second click cannot accept again while the service call is pending.
        BtnAccept.IsEnabled = false;
        await _service.AcceptAsync();
    }

    private void OnEnd(object sender, RoutedEventArgs e) => _service.End();

    private void OnToggleMic(object sender, RoutedEventArgs e)
    {
        _micOn = !_micOn;
        // Local state flips first and the visuals follow it, with no reply expected from the page.
        PostToWeb("{\"type\":\"mic\",\"on\":" + (_micOn ? "true" : "false") + "}");
        UpdateControlVisuals();
    }

    private void OnToggleCam(object sender, RoutedEventArgs e)
    {
        _camOn = !_camOn;
        PostToWeb("{\"type\":\"cam\",\"on\":" + (_camOn ? "true" : "false") + "}");
        UpdateControlVisuals();
    }

    private void OnToggleShare(object sender, RoutedEventArgs e)
    {
        // _shareOn is not flipped here; the page's shareState reply sets it and enables the button
        // again.
        BtnShare.IsEnabled = false;
        PostToWeb("{\"type\":\"share\",\"on\":" + (_shareOn ? "false" : "true") + "}");
    }

    private void OnPickDevices(object sender, RoutedEventArgs e)
        => PostToWeb("{\"type\":\"listDevices\"}");

    private void ShowDeviceMenu(JsonArray? devices)
    {
        if (devices == null || devices.Count == 0) { HeaderStatus.Text = Localization.Localize("noAudioDevice"); return; }

        var menu = new MenuFlyout();
        // Builds one section per device kind: a disabled title item, then one clickable item per
        // device, with a separator only between non-empty sections.
        void AddDeviceSection(string kind, string title)
        {
            var list = devices.OfType<JsonObject>().Where(d => (string?)d["kind"] == kind).ToList();
            if (list.Count == 0) return;
            if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(new MenuFlyoutItem { Text = title, IsEnabled = false });
            foreach (var d in list)
            {
                string id = (string?)d["id"] ?? "";
                // A device without a label is shown by its id.
                var item = new MenuFlyoutItem { Text = (string?)d["label"] ?? id };
                item.Click += (_, _) => PostToWeb(new JsonObject
                {
                    ["type"] = "setDevice", ["kind"] = kind, ["id"] = id,
                }.ToJsonString());
                menu.Items.Add(item);
            }
        }
        // Speakers are listed before microphones; if neither kind matches, the menu opens empty.
        AddDeviceSection("audiooutput", Localization.Localize("speakersSection"));
        AddDeviceSection("audioinput", Localization.Localize("micSection"));
        menu.ShowAt(BtnDevices);
    }

    private void UpdateControlVisuals()
    {
        MicIcon.Glyph = _micOn ? "\uE720" : "\uF781";   // Microphone / MicOff
        // The mic and camera buttons change background when off, and the share button changes
        // background when on.
        BtnMic.Background = SolidBrush(_micOn ? 0xFF242938 : 0xFFEF4444);
        CamIcon.Glyph = _camOn ? "\uE714" : "\uF4A9";    // Video / VideoOff
        BtnCam.Background = SolidBrush(_camOn ? 0xFF242938 : 0xFF64748B);
        BtnShare.Background = SolidBrush(_shareOn ? 0xFF7C6CF6 : 0xFF242938);
    }

    /// <summary>
    /// Splits 0xAARRGGBB into bytes; 0xFF242938 gives A=255, R=0x24, G=0x29, B=0x38.
    /// </summary>
    private static SolidColorBrush SolidBrush(uint argb)
        => new(Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    // —— 呼叫响铃 ——

    private void StartRing()
    {
        try
        {
            // The ringtone loops at 60% volume; any failure leaves _ring unset and the call
            // continues silently.
            _ring = new WinMedia.Playback.MediaPlayer
            {
                Source = WinMedia.Core.MediaSource.CreateFromUri(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "call", "ring.wav"))),
                IsLoopingEnabled = true,
                Volume = 0.6,
            };
            _ring.Play();
        }
        catch { }
    }

    private void StopRing()
    {
        try { _ring?.Pause(); _ring?.Dispose(); } catch { }
        // Clearing the field makes later calls do nothing, which matters because both OnCallActive
        // and the Closed handler call this.
        _ring = null;
    }

    private void StartClock()
    {
        // A dispatcher timer, so ticks run on the UI thread and may update text directly.
        _clock = _dq.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(1);
        _clock.IsRepeating = true;
        _clock.Tick += (_, _) =>
        {
            _elapsedSec++;
            // Minutes are not wrapped into hours: 125 s shows "02:05", and 6000 s shows "100:00".
            HeaderStatus.Text = $"{_elapsedSec / 60:00}:{_elapsedSec % 60:00}";
        };
        _clock.Start();
    }

    private void StopClock()
    {
        // Stops only the timer; _elapsedSec keeps its value.
        _clock?.Stop();
        _clock = null;
    }
}
