/*
 * Picks light or dark colors and pushes them into the whole UI. Load reads the saved mode at
 * startup and applies it without saving or animating. Apply normalizes the mode, optionally saves
 * it, resolves "system" from the Windows background color, and rewrites the shared brush
 * resources. It then sets RequestedTheme on each registered window root that is still alive and
 * raises Changed. Brush writes either land at once or, when animating, are collected in
 * _pendingFade and handed to Effects.AnimateColors as one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.Data;

/// <summary>
/// 主题服务：Auto 跟随 Windows；Light / Dark 手动覆盖。
/// 切换时重写 App.xaml 中定义的 SolidColorBrush 资源，所有绑定到这些资源的元素自动跟随。
/// 偏好存 _global 命名空间的 theme_mode。
/// </summary>
public static class ThemeService
{
    public const string KMode = "theme_mode";

    public static event Action<bool>? Changed;

    /// <summary>当前应用的是不是暗（用于决定新开窗口的主题）。</summary>
    public static bool IsDark { get; private set; }

    /// <summary>每个窗口登记一个引用（弱）；只在自己的窗口里改它的 RequestedTheme。</summary>
    static readonly List<WeakReference<FrameworkElement>> Roots = new();
    public static void RegisterRoot(FrameworkElement root)
    {
        // Only a weak reference is kept, so a closed window's root can be collected; dead entries
        // are pruned in Apply, and the new root gets the current theme straight away.
        Roots.Add(new(root));
        root.RequestedTheme = IsDark ? ElementTheme.Dark : ElementTheme.Light;
    }

    public static string Mode { get; private set; } = "system";

    public static void Load()
    {
        Mode = LocalKv.GetGlobalString(KMode) ?? "system";
        // 启动期不过渡，直接置色
        Apply(Mode, persist: false);
    }

    /// <summary>Preference 点选主题时调用。</summary>
    public static void Apply(string mode, bool persist = true)
    {
        // The comparison is case-sensitive, so any other value, such as "Dark", falls back to
        // "system"; Mode therefore only ever holds one of the three values.
        if (mode != "system" && mode != "light" && mode != "dark") mode = "system";
        Mode = mode;
        if (persist) LocalKv.SetGlobalString(KMode, mode);

        var dark = mode switch
        {
            "dark" => true,
            "light" => false,
            _ => SystemIsDark()
        };
        IsDark = dark;
        // Animation is tied to persist: a user choice fades, while Load passes persist false and
        // sets colors directly.
        ApplyBrushes(dark, animate: persist);

        // Iterates over a copy because dead references are removed from Roots inside the loop.
        foreach (var r in Roots.ToList())
        {
            if (r.TryGetTarget(out var fe)) fe.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
            else Roots.Remove(r);
        }
        Changed?.Invoke(dark);
    }

    static bool SystemIsDark()
    {
        try
        {
            var s = new Windows.UI.ViewManagement.UISettings();
            var bg = s.GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
            // A background whose red channel is below 128 counts as dark; if UISettings throws,
            // light is assumed.
            return bg.R < 128;
        }
        catch { return false; }
    }

    // 用户主动切主题时这些笔刷要 220ms 淡入淡出（Effects.AnimateColors 驱动）；
    // 启动时（persist:false）直接置色，避免闪烁。
    static void ApplyBrushes(bool dark, bool animate = false)
    {
        // When non-null, _pendingFade makes Set record (from, to, setter) tuples instead of
        // writing colors; it is reset to null afterwards so later writes are immediate again.
        _pendingFade = animate ? new List<(Color, Color, Action<Color>)>() : null;
        SetBrushes(dark);
        // Only brushes whose color actually changes are queued, so a switch to the same theme
        // starts no animation.
        if (_pendingFade is { Count: > 0 } list) Effects.AnimateColors(list, 220);
        _pendingFade = null;
    }

    static void SetBrushes(bool dark)
    {
        // 文字
        Set("EEInkBrush", dark ? "#F2F2F7" : "#1A1A1E");
        Set("EEInkSoftBrush", dark ? "#9A9AA5" : "#6B6B75");
        Set("EETextWeakBrush", dark ? "#5C5C68" : "#B0B0B8");
        // 背景 / 卡片
        Set("EEBgBrush", dark ? "#101014" : "#FAFAFC");
        Set("EECardBrush", dark ? "#1C1C22" : "#FFFFFF");
        // 玻璃
        Set("EEGlassRailBrush", dark ? "#8C10141C" : "#8CFFFFFF");
        Set("EEGlassPanelBrush", dark ? "#99141822" : "#A8FFFFFF");
        Set("EEGlassCardBrush", dark ? "#B81A1E2A" : "#C7FFFFFF");
        Set("EEDetailBgBrush", dark ? "#4D0E0E16" : "#4DFFFFFF");
        Set("EEChatBgBrush", dark ? "#14141A" : "#F2F2F7");
        // 边框
        Set("EEBorderBrush", dark ? "#14FFFFFF" : "#0F1A1A1E");
        Set("EEBorderStrongBrush", dark ? "#26FFFFFF" : "#1A1A1A1E");
        Set("EEGlassEdgeBrush", dark ? "#17FFFFFF" : "#297A6EB9");
        Set("EEGlassStrokeBrush", dark ? "#0FFFFFFF" : "#B3FFFFFF");
        Set("EEInputBgBrush", dark ? "#26262E" : "#F0EFF4");
        Set("EEHoverBrush", dark ? "#12FFFFFF" : "#121A1A1E");
        // 点赞/reaction（避免硬编白底在深色泛白）
        Set("EEAccentLightBrush", dark ? "#2B2740" : "#EFECFF");
        Set("EEAccentSoftBrush", dark ? "#337C6CF6" : "#1A7C6CF6");
        // 警示
        Set("EEWarnBgBrush", dark ? "#3A3320" : "#FFF6DD");
        Set("EEWarnTextBrush", dark ? "#E5C558" : "#7A5C00");

        // 聊天气泡
        Set("EEBubbleOtherBrush", dark ? "#26262E" : "#FFFFFF");
    }

    // 用户点选主题时记下 (from,to,setter)，由调用方统一淡入淡出驱动。
    // 仅"用户主动 Apply(persist:true)"会进入这里；启动时直接置色。
    static List<(Color, Color, Action<Color>)>? _pendingFade;

    static void Set(string key, string hex)
    {
        // Keys that are not in the application resources, or whose resource is not a
        // SolidColorBrush, are silently skipped.
        if (!Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var obj)) return;
        if (obj is SolidColorBrush brush)
        {
            var to = ParseHex(hex);
            // The existing brush object is changed in place rather than replaced, which is how
            // elements already using that resource pick up the new color.
            if (_pendingFade != null && brush.Color != to)
            {
                // The lambda captures this brush so the animator can write each interpolated color
                // into it.
                _pendingFade.Add((brush.Color, to, c => brush.Color = c));
            }
            else brush.Color = to;
        }
    }

    static Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        // Accepts six or eight hex digits; with eight, the first pair is alpha and offset o moves
        // to 2, e.g. "#80FF0000" gives A=0x80, R=0xFF, G=0, B=0, while six digits keep alpha at
        // 0xFF.
        byte a = 0xFF; int o = 0;
        if (hex.Length == 8) { a = Convert.ToByte(hex.Substring(0, 2), 16); o = 2; }
        return Color.FromArgb(a,
            Convert.ToByte(hex.Substring(o, 2), 16),
            Convert.ToByte(hex.Substring(o + 2, 2), 16),
            Convert.ToByte(hex.Substring(o + 4, 2), 16));
    }
}
