/*
 * Static helpers called from x:Bind that turn flags, strings and Unix millisecond times into
 * visibility, brushes, image sources and labels. The time helpers treat 0 or negative values as no
 * time and return an empty string. Otherwise they convert to local time and compare calendar dates
 * with now. Chinese date patterns apply whenever the language is not English.
 */
using System;
using System.Globalization;
using RenteZo.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RenteZo;

/// <summary>XAML {x:Bind} 转换辅助。</summary>
public static class UiHelper
{
    // ChatPage brackets its file picker with these. Nothing in the app acts differently while a picker is open,
    // so they keep no state.
    public static void BeginPick() { }
    public static void EndPick() { }

    public static Visibility Vis(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility VisNot(bool b) => b ? Visibility.Collapsed : Visibility.Visible;
    public static Visibility VisText(string s) => string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
    public static bool Not(bool b) => !b;
    public static bool HasTextB(string s) => !string.IsNullOrEmpty(s);
    public static Brush SecretBorder(bool secretMode) =>
        (Brush)Application.Current.Resources[secretMode ? "EEAccentBrush" : "EEGlassEdgeBrush"];
    public static string DraftPlaceholder(bool secretMode) => Localization.Localize(secretMode ? "draftSecretPlaceholder" : "draftPlaceholder");
    /// <summary>
    /// Returns null for blank input or any URL that fails to parse or load, so bindings show
    /// nothing instead of throwing.
    /// </summary>
    public static ImageSource? Img(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            return new BitmapImage(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                                   url.StartsWith("ms-appx", StringComparison.OrdinalIgnoreCase)
                ? new Uri(url) : new Uri(url, UriKind.Absolute));
        }
        catch { return null; }
    }

    public static bool IsVideoUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // The query string is dropped and the path lowercased, so "clip.MP4?t=1" counts as video.
        var path = url.Split('?')[0].ToLowerInvariant();
        return path.EndsWith(".mp4") || path.EndsWith(".mov") || path.EndsWith(".webm") ||
               path.EndsWith(".mkv") || path.EndsWith(".m4v") || path.EndsWith(".avi");
    }

    public static Visibility VisVideo(string? url) => Vis(IsVideoUrl(url));
    /// <summary>图片预览源：视频链接返回 null（视频不能当图片解码）。</summary>
    public static ImageSource? ImgMedia(string? url) => IsVideoUrl(url) ? null : Img(url);

    /// <summary>
    /// 消息日期分组标签：今天 / 昨天 / "5月12日" / "2024年5月12日"。
    /// </summary>
    public static string DayLabelOf(long unixMs)
    {
        if (unixMs <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        // Today and yesterday compare local calendar dates, so a message from 23:59 the previous
        // day is labeled yesterday.
        var now = DateTimeOffset.Now;
        if (d.Date == now.Date) return Localization.Localize("today");
        if (d.Date == now.Date.AddDays(-1)) return Localization.Localize("yesterday");
        // Any language other than English uses the Chinese patterns.
        var zh = Localization.Lang != Localization.LangEn;
        // The year is shown only for dates outside the current year.
        return d.Year == now.Year
            ? d.ToString(zh ? "M月d日" : "MMM d", CultureInfo.InvariantCulture)
            : d.ToString(zh ? "yyyy年M月d日" : "MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    public static string TimeShort(long unixMs)
    {
        if (unixMs <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        return d.ToString("HH:mm");
    }

    // 刚刚 / N分钟前 / N小时前 / 5月12日 14:30 / 2024年5月12日
    public static string TimeAgo(long unixMs)
    {
        if (unixMs <= 0) return "";
        long diff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - unixMs;
        if (diff < 60_000) return Localization.Localize("timeJustNow");
        // Integer division rounds down: a difference of 150,000 ms gives 2 minutes, and a time
        // slightly in the future still reads as just now.
        if (diff < 3_600_000) return Localization.FormatText("timeMinsAgo", diff / 60_000);
        if (diff < 86_400_000) return Localization.FormatText("timeHoursAgo", diff / 3_600_000);
        // From 24 hours back, the label becomes a calendar date, with the time included only
        // within the current year.
        var d = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        var now = DateTimeOffset.Now;
        var zh = Localization.Lang != Localization.LangEn;
        return d.Year == now.Year
            ? d.ToString(zh ? "M月d日 HH:mm" : "MMM d, HH:mm", CultureInfo.InvariantCulture)
            : d.ToString(zh ? "yyyy年M月d日" : "MMM d, yyyy", CultureInfo.InvariantCulture);
    }

    // 列表用的短格式：今天 HH:mm / 昨天 / 当年 MM-dd / 跨年 yyyy-MM-dd
    public static string TimeSmart(long unixMs)
    {
        if (unixMs <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        var now = DateTimeOffset.Now;
        // Unlike DayLabelOf, today shows the clock time, and older dates use numeric month-day
        // formats with no language switch.
        if (d.Date == now.Date) return d.ToString("HH:mm");
        if (d.Date == now.Date.AddDays(-1)) return Localization.Localize("yesterday");
        if (d.Year == now.Year) return d.ToString("MM-dd");
        return d.ToString("yyyy-MM-dd");
    }
}
