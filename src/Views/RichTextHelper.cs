/*
 * Renders a string as formatted inlines inside a TextBlock through two attached properties.
 * Setting RichText runs one regex over the text and turns each match into bold, italic,
 * strikethrough, monospace, spoiler, semibold tag or mention, or hyperlink inlines, with plain
 * Runs for the text between matches. Setting LinkText does the same for URLs only. Each change
 * clears the TextBlock's inlines and rebuilds them, and targets that are not TextBlocks are
 * ignored.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System.Text.RegularExpressions;

namespace RenteZo.Views;

public static partial class RichTextHelper
{
    public static readonly DependencyProperty RichTextProperty = DependencyProperty.RegisterAttached(
        "RichText", typeof(string), typeof(RichTextHelper), new PropertyMetadata("", OnRichTextChanged));

    /// <summary>
    /// At each position the alternatives are tried left to right, so "**hi**" becomes bold rather
    /// than italic. The branch chosen in OnRichTextChanged depends on the outer group numbers 1, 3,
    /// 5, 7, 9, 11, 12 and 13, so adding or reordering groups shifts them. Delimited spans cannot
    /// cross a newline or contain their own delimiter character.
    /// </summary>
    [GeneratedRegex(@"(\*\*([^*\n]+)\*\*)|(\*([^*\n]+)\*)|(~~([^~\n]+)~~)|(`([^`\n]+)`)|(\|\|([^|\n]+)\|\|)|(#\w+)|(@\w+)|(https?://[^\s<]+)")]
    private static partial Regex RichRe();

    public static void SetRichText(DependencyObject o, string v) => o.SetValue(RichTextProperty, v);
    public static string GetRichText(DependencyObject o) => (string)o.GetValue(RichTextProperty);

    private static void OnRichTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        // A null value is treated as empty, which leaves the TextBlock with no inlines.
        var text = (string?)e.NewValue ?? "";
        tb.Inlines.Clear();

        // last marks the end of the previous match, so gaps become plain Runs: "hi **x** y" gives
        // "hi ", bold "x", then " y".
        int last = 0;
        foreach (Match m in RichRe().Matches(text))
        {
            if (m.Index > last) tb.Inlines.Add(new Run { Text = text[last..m.Index] });

            if (m.Groups[1].Success)
            {
                // **bold**
                tb.Inlines.Add(new Run { Text = m.Groups[2].Value, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            }
            else if (m.Groups[3].Success)
            {
                // *italic*
                tb.Inlines.Add(new Run { Text = m.Groups[4].Value, FontStyle = Windows.UI.Text.FontStyle.Italic });
            }
            else if (m.Groups[5].Success)
            {
                // ~~strike~~
                tb.Inlines.Add(MakeStrike(m.Groups[6].Value));
            }
            else if (m.Groups[7].Success)
            {
                // `code`
                tb.Inlines.Add(new Run { Text = m.Groups[8].Value, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas") });
            }
            else if (m.Groups[9].Success)
            {
                // ||spoiler||
                tb.Inlines.Add(MakeSpoiler(m.Groups[10].Value));
            }
            else if (m.Groups[11].Success || m.Groups[12].Success)
            {
                // #tag or @mention
                tb.Inlines.Add(new Run { Text = m.Value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            }
            else if (m.Groups[13].Success)
            {
                // bare URL
                tb.Inlines.Add(MakeLink(m.Value));
            }
            // Moving past the whole match, delimiters included, keeps the asterisks and other
            // markers out of the output.
            last = m.Index + m.Length;
        }

        // Trailing text after the final match, or the whole string when nothing matched, is added
        // as plain text.
        if (last < text.Length) tb.Inlines.Add(new Run { Text = text[last..] });
    }

    private static Run MakeStrike(string text)
    {
        // Build with XAML so TextDecorations is honored in WinUI3
        try
        {
            // If the XAML fails to load, the catch returns a plain Run without the strikethrough.
            var r = (Run)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<Run xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TextDecorations='Strikethrough'/>");
            r.Text = text;
            return r;
        }
        catch { return new Run { Text = text }; }
    }

    private static Hyperlink MakeSpoiler(string plain)
    {
        var link = new Hyperlink { UnderlineStyle = UnderlineStyle.None };
        // The mask has between 3 and 16 blocks, so a 1-character spoiler shows 3 and a
        // 40-character one shows 16.
        link.Inlines.Add(new Run { Text = new string('█', Math.Clamp(plain.Length, 3, 16)) });
        bool revealed = false;
        // revealed is captured separately for each spoiler; the first click swaps the mask for the
        // real text and later clicks do nothing.
        link.Click += (s, _) =>
        {
            if (revealed) return;
            revealed = true;
            link.Inlines.Clear();
            link.Inlines.Add(new Run { Text = plain });
        };
        return link;
    }

    private static Hyperlink MakeLink(string url)
    {
        var link = new Hyperlink();
        link.Inlines.Add(new Run { Text = url });
        // If the text cannot be parsed as a Uri, the link still shows the text but has no
        // navigation target.
        try { link.NavigateUri = new Uri(url); } catch { }
        return link;
    }

    // ── Link-only helper ─────────────────────────────────────────────
    [GeneratedRegex(@"https?://[^\s]+")]
    private static partial Regex UrlRe();

    /// <summary>
    /// LinkText uses UrlRe, which ends a URL only at whitespace, whereas RichRe also stops at
    /// '&lt;'.
    /// </summary>
    public static readonly DependencyProperty LinkTextProperty = DependencyProperty.RegisterAttached(
        "LinkText", typeof(string), typeof(RichTextHelper), new PropertyMetadata("", OnLinkTextChanged));

    public static void SetLinkText(DependencyObject o, string v) => o.SetValue(LinkTextProperty, v);
    public static string GetLinkText(DependencyObject o) => (string)o.GetValue(LinkTextProperty);

    private static void OnLinkTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        var text = (string?)e.NewValue ?? "";
        tb.Inlines.Clear();
        int last = 0;
        foreach (Match m in UrlRe().Matches(text))
        {
            if (m.Index > last) tb.Inlines.Add(new Run { Text = text[last..m.Index] });
            tb.Inlines.Add(MakeLink(m.Value));
            last = m.Index + m.Length;
        }
        if (last < text.Length) tb.Inlines.Add(new Run { Text = text[last..] });
    }
}
