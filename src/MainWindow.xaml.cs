/*
 * Hosts the root frame and window chrome: it sets the backdrop, title bar, icon and startup
 * placement, applies theme-dependent ambient colors, and picks the first page from the saved
 * session. With a saved session, ShellPage is shown at once and login runs in the background. A
 * failed login, or a connection error or kick, clears the session and returns to LoginPage. A call
 * bar follows CallService state, with a one-second timer that refreshes the elapsed time while a
 * call exists. Login, connection-state and update-dialog work is posted through the dispatcher
 * queue captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenteZo.Call;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.E2E;
using RenteZo.Views;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Microsoft.UI.Dispatching;

namespace RenteZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Dispatcher queue of the thread that built the window; the login fallback, connection handler
    /// and update dialog post UI work through it, and the call-bar timer is created from it.
    /// </summary>
    private readonly DispatcherQueue _dq;
    /// <summary>
    /// False until the first UpdateAmbient call, so startup colors are applied directly and only
    /// later theme switches fade.
    /// </summary>
    private bool _ambientInited;
    /// <summary>
    /// Non-null exactly while a call is shown; UpdateCallBar creates it once per call and stops and
    /// drops it when the call ends.
    /// </summary>
    private DispatcherQueueTimer? _callBarTimer;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Vutalk";
        SetupChrome();
        // Subscribing before Load lets any theme change raised while loading reach UpdateAmbient;
        // the explicit call below still applies the loaded theme even if none is raised.
        ThemeService.Changed += UpdateAmbient;
        ThemeService.Load();
        if (Content is FrameworkElement rootEl) ThemeService.RegisterRoot(rootEl);
        UpdateAmbient(ThemeService.IsDark);
        _dq = DispatcherQueue.GetForCurrentThread();
        IMService.Shared.ConnStateChanged += OnConnState;
        CallService.Shared.StateChanged += UpdateCallBar;
        // The update check waits for the frame to load because the dialog needs
        // RootFrame.XamlRoot.
        RootFrame.Loaded += (_, _) => _ = CheckUpdateAsync();

        var saved = SessionStore.Load();
        if (saved == null) RootFrame.Navigate(typeof(LoginPage));
        else
        {
            // The shell is shown before login finishes; AutoLoginAsync swaps back to LoginPage if
            // the saved credentials fail.
            RootFrame.Navigate(typeof(ShellPage));
            _ = AutoLoginAsync(saved);
        }
    }

    /// <summary>应用内统一标题栏：系统背景材质，内容延伸到标题栏区域。</summary>
    private void SetupChrome()
    {
        // 系统背景材质：优先亚克力，其次 Mica
        if (DesktopAcrylicController.IsSupported())
            SystemBackdrop = new DesktopAcrylicBackdrop();
        else if (MicaController.IsSupported())
            SystemBackdrop = new MicaBackdrop { Kind = MicaKind.BaseAlt };
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // 窗口标题栏/任务栏图标
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "brand", "app.ico")); }
        catch { }

        // 启动定位：取最近屏幕的工作区（留边距）-> 居中
        try
        {
            var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            var wa = display.WorkArea;
            // Keeps a margin inside the work area: on a 1920×1040 work area this gives 1280×840,
            // placed 320 px in from the left and 100 px down from the top.
            int w = Math.Min(1280, wa.Width - 80);
            int h = Math.Min(840, wa.Height - 60);
            AppWindow.MoveAndResize(new RectInt32(
                wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h));
        }
        catch { }
    }

    /// <summary>启动检查更新；若有新版就弹框让用户更新（强制更新则关闭后退出）。The Me page asks too: false = up to date.</summary>
    public async Task<bool> CheckUpdateAsync()
    {
        var info = await UpdateChecker.CheckAsync();
        // A null result is reported as false, meaning up to date.
        if (info == null) return false;
        // The dialog is queued and not awaited, so the method returns true as soon as an update is
        // found, before the user answers.
        _dq.TryEnqueue(async () =>
        {
            var d = new ContentDialog
            {
                XamlRoot = RootFrame.XamlRoot,
                Title = Localization.Localize(info.Force ? "mustUpdate" : "newVersionFound"),
                Content = Localization.FormatText("latestVersionInfo", info.Version, "1.1.0") + "\n" +
                          (string.IsNullOrEmpty(info.Notes) ? "" : info.Notes + "\n") +
                          Localization.Localize(info.Force ? "forceUpdateBody" : "suggestUpdateBody"),
                PrimaryButtonText = Localization.Localize("updateNow"),
                CloseButtonText = Localization.Localize(info.Force ? "exitApp" : "later"),
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await d.ShowAsync() == ContentDialogResult.Primary)
            {
                // A bad URL or a failed launch is ignored, so a forced update still exits below.
                try { await Windows.System.Launcher.LaunchUriAsync(new Uri(info.Url)); } catch { }
            }
            // For a forced update, the app exits whichever button was pressed.
            if (info.Force) Application.Current.Exit();
        });
        return true;
    }

    private async Task AutoLoginAsync(Credentials saved)
    {
        bool ok;
        // Any exception during login counts as a failed login.
        try { ok = await IMService.Shared.LoginAsync(saved.UserId, saved.ImToken); }
        catch { ok = false; }
        // Keys are ensured only after a successful login, and errors there leave the session in
        // place; a failed login clears the stored session and navigates to LoginPage on the UI
        // thread.
        if (ok)
        {
            E2E.E2E.SetActiveUser(saved.UserId);
            try { await E2E.E2E.EnsureKeysAsync(saved.ImToken, saved.UserId); } catch { }
        }
        else _dq.TryEnqueue(() => { SessionStore.Clear(); RootFrame.Navigate(typeof(LoginPage)); });
    }

    /// <summary>按主题切换背景底色与光环颜色。</summary>
    private void UpdateAmbient(bool dark)
    {
        // 首次设置不做渐变
        var animate = _ambientInited;
        _ambientInited = true;
        // Collects every color that actually changes, so they can fade together in one 220 ms
        // animation.
        var fades = new List<(Windows.UI.Color from, Windows.UI.Color to, Action<Windows.UI.Color> set)>();

        // Replaces any non-solid background so baseBrush always refers to the brush being shown.
        if (AmbientBase.Background is not SolidColorBrush baseBrush)
            AmbientBase.Background = baseBrush = new SolidColorBrush();

        // 只对变化的色做渐变
        void Set(Windows.UI.Color to, Func<Windows.UI.Color> get, Action<Windows.UI.Color> set)
        {
            // On the first call, or when the value is already the target, the color is set
            // immediately and no fade is queued.
            if (!animate || get() == to) set(to);
            else fades.Add((get(), to, set));
        }

        // 只换渐变的三个色标：中心、中段（3/5 透明度）、边缘（全透明）
        void SetAmbientColors(Ellipse ellipse, byte alpha, byte r, byte g, byte b)
        {
            // Ellipses whose fill is not a radial gradient with at least three stops are left
            // unchanged.
            if (ellipse.Fill is not RadialGradientBrush radial || radial.GradientStops.Count < 3) return;
            var stops = radial.GradientStops;
            Set(Windows.UI.Color.FromArgb(alpha, r, g, b), () => stops[0].Color, c => stops[0].Color = c);
            // Integer arithmetic: an alpha of 38 gives 38*3/5 = 22 for the middle stop.
            Set(Windows.UI.Color.FromArgb((byte)(alpha * 3 / 5), r, g, b), () => stops[1].Color, c => stops[1].Color = c);
            // The fully transparent edge stop is always set directly, never faded.
            stops[2].Color = Windows.UI.Color.FromArgb(0, r, g, b);
        }

        if (dark)
        {
            Set(Windows.UI.Color.FromArgb(242, 14, 14, 20), () => baseBrush.Color, c => baseBrush.Color = c);
            SetAmbientColors(AmbientTop, 38, 124, 108, 255);
            SetAmbientColors(AmbientMid, 28, 96, 165, 250);
            SetAmbientColors(AmbientWarm, 23, 240, 150, 140);
        }
        else
        {
            Set(Windows.UI.Color.FromArgb(242, 243, 241, 251), () => baseBrush.Color, c => baseBrush.Color = c);
            SetAmbientColors(AmbientTop, 77, 124, 108, 255);
            SetAmbientColors(AmbientMid, 56, 96, 165, 250);
            SetAmbientColors(AmbientWarm, 46, 240, 150, 140);
        }

        if (fades.Count > 0) Effects.AnimateColors(fades, 220);
    }

    private void UpdateCallBar()
    {
        var c = CallService.Shared.Current;
        // With no current call, the bar is hidden and the timer is stopped and released, so the
        // next call starts a fresh one.
        if (c == null)
        {
            CallBar.Visibility = Visibility.Collapsed;
            _callBarTimer?.Stop();
            _callBarTimer = null;
            return;
        }
        var wasHidden = CallBar.Visibility == Visibility.Collapsed;
        CallBar.Visibility = Visibility.Visible;
        // Slides in only when the bar goes from hidden to visible, not on every state update.
        if (wasHidden) Effects.SlideFadeIn(CallBar, -34, 260);
        CallBarName.Text = c.PeerName;
        // 音/视频通话用不同图标
        CallBarIcon.Glyph = c.CallType == "video" ? "\uE714" : "\uE717";
        ToolTipService.SetToolTip(CallBar, Localization.Localize("tapToReturnCall"));
        ToolTipService.SetToolTip(CallBarHangup, Localization.Localize("hangUp"));
        RefreshCallBarTime(c);
        // If a timer already exists, the labels are refreshed but no second timer is started.
        if (_callBarTimer != null) return;
        _callBarTimer = _dq.CreateTimer();
        _callBarTimer.Interval = TimeSpan.FromSeconds(1);
        _callBarTimer.IsRepeating = true;
        _callBarTimer.Tick += (_, _) =>
        {
            // Each tick re-reads the current call; once it is gone, ticks do nothing until the
            // null branch stops the timer.
            if (CallService.Shared.Current is { } cur) RefreshCallBarTime(cur);
        };
        _callBarTimer.Start();
    }

    private void RefreshCallBarTime(CallSession s)
    {
        // Until the call has an ActiveAt time, a localized calling label is shown instead of a
        // duration.
        if (s.ActiveAt is { } at)
        {
            // Clamped at 0 in case ActiveAt is later than the local clock.
            var sec = Math.Max(0, (int)(DateTimeOffset.UtcNow - at).TotalSeconds);
            // Minutes are not wrapped into hours: 125 s shows "02:05" and 3700 s shows "61:40".
            CallBarTime.Text = $"{sec / 60:00}:{sec % 60:00}";
        }
        else CallBarTime.Text = Localization.Localize("callBarCalling");
    }

    private void OnCallBarTapped(object sender, TappedRoutedEventArgs e) =>
        CallService.Shared.BringCallToFront();

    private void OnCallBarHangup(object sender, RoutedEventArgs e) =>
        CallService.Shared.End(null);

    public void NavigateToLogin() => RootFrame.Navigate(typeof(LoginPage));

    private void OnConnState(ConnState s)
    {
        // Only Error and Kicked are handled; both clear the session and show LoginPage unless it
        // is already the current page.
        if (s is ConnState.Error or ConnState.Kicked)
            _dq.TryEnqueue(() =>
            {
                SessionStore.Clear();
                if (RootFrame.CurrentSourcePageType != typeof(LoginPage))
                    RootFrame.Navigate(typeof(LoginPage));
            });
    }
}
