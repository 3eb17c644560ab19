/*
 * Builds the chat page's AI summary dialog, its history search dialog with a jump-to-date row,
 * bulk deletion of selected messages, and the sticker and bot button handlers. Each handler is
 * async void, builds its controls in code, and passes the data work to the view model. Results
 * come back to the page through JumpToMessageAsync or ExitSelectMode. In the search dialog, the
 * results panel and the dialog variable are shared by the closures that search, jump and close it.
 */
using System;
using System.Linq;
using RenteZo.Data;
using RenteZo.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    private async void ShowSummaryAsync()
    {
        // The toast stays up only while the summary request runs. A null result then ends the
        // method without opening a dialog.
        ViewModel.Toast = Localization.Localize("generatingSummary");
        var r = await ViewModel.SummaryAsync();
        ViewModel.Toast = null;
        if (r == null) return;
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        if (!string.IsNullOrEmpty(r.Summary))
            panel.Children.Add(new TextBlock { Text = r.Summary, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        if (r.KeyPoints.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = Localization.Localize("keyPoints"), FontSize = 12, Opacity = .7, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            foreach (var k in r.KeyPoints)
                panel.Children.Add(new TextBlock { Text = "• " + k, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }
        if (r.Actions.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = Localization.Localize("todos"), FontSize = 12, Opacity = .7, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            foreach (var a in r.Actions)
                panel.Children.Add(new TextBlock { Text = "☐ " + a, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }
        // Each section above is added only when it has content. If there is no summary, no key
        // points and no actions, the panel is still empty here and this single fallback line fills
        // it.
        if (panel.Children.Count == 0)
            panel.Children.Add(new TextBlock { Text = Localization.Localize("noSummary"), Opacity = .6 });
        // The ScrollViewer caps the height at 480, so a long summary scrolls inside the dialog
        // instead of growing it.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("aiSummaryTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 480 },
            CloseButtonText = Localization.Localize("close"),
        };
        await dlg.ShowAsync();
    }

    // Search the current chat: keyword or media filter.
    private async void ShowSearchAsync()
    {
        var box = new TextBox { PlaceholderText = Localization.Localize("searchKeyword"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["EEInput"] };
        var results = new StackPanel { Spacing = 6 };
        results.Children.Add(new TextBlock { Text = Localization.Localize("searchHint"), FontSize = 12, Opacity = 0.55 });
        // The result and jump handlers capture this variable before the dialog exists. It is
        // assigned further down, before ShowAsync, so by the time a click can happen it holds the
        // shown dialog.
        ContentDialog dlg = null;
        // type options: All / Photo / Video / File / Voice / Link.
        // msgType codes (default chat): 101 text,102 image,103 voice,104 video,105 file,114 rich(link/min-program).
        var typeDefs = new (string name, int[] codes, bool hasLink)[]
        {
            (Localization.Localize("searchTypeAll"), new[] { ChatMessage.CtText, ChatMessage.CtQuote }, false),
            (Localization.Localize("photo"), new[] { ChatMessage.CtImage }, false),
            (Localization.Localize("video"), new[] { ChatMessage.CtVideo }, false),
            (Localization.Localize("file"), new[] { ChatMessage.CtFile }, false),
            (Localization.Localize("searchTypeVoice"), new[] { ChatMessage.CtVoice }, false),
            (Localization.Localize("searchTypeLink"), new[] { ChatMessage.CtText, ChatMessage.CtQuote }, true),
        };
        // The names are listed in the same order as typeDefs, so SelectedIndex indexes typeDefs
        // directly. The first and last entries query the same text and quote codes and differ only
        // in their hasLink flag.
        var typeCombo = new ComboBox
        {
            ItemsSource = typeDefs.Select(t => t.name).ToList(),
            SelectedIndex = 0,
            MinWidth = 96,
        };
        async void doSearch()
        {
            results.Children.Clear();
            results.Children.Add(new TextBlock { Text = Localization.Localize("searching"), FontSize = 12, Opacity = 0.55 });
            // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the first entry
            // is used instead of indexing out of range.
            var def = typeDefs[Math.Max(0, typeCombo.SelectedIndex)];
            // The search always sends the trimmed keyword, even when it is empty. Only the
            // type-change trigger below checks the keyword's length.
            var raw = await ViewModel.SearchMessagesAsync(def.name, box.Text.Trim(), def.codes, def.hasLink);
            // This second Clear removes the "searching" placeholder added before the await, so it
            // never stays above the results.
            results.Children.Clear();
            if (raw == null || !raw.Any())
            {
                results.Children.Add(new TextBlock { Text = Localization.Localize("searchEmpty"), Opacity = 0.6 });
                return;
            }
            foreach (var it in raw)
            {
                var btn = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["EEGhostButton"], Padding = new Thickness(10, 8, 10, 8) };
                btn.Content = new StackPanel { Children =
                {
                    new TextBlock { Text = it.displayText, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxLines = 3 },
                    new TextBlock { Text = it.time, FontSize = 10.5, Opacity = 0.5 }
                }};
                // Each button captures its own result item. The dialog is hidden first, and the
                // page scrolls only if the view model returns a message for that id. A null reply
                // leaves the page unchanged.
                btn.Click += async (_, _) =>
                {
                    dlg?.Hide();
                    if (await ViewModel.JumpToMessageAsync(it.mid) is { } m) await JumpToMessageAsync(m);
                };
                results.Children.Add(btn);
            }
        }
        box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) doSearch(); };
        // Changing the type re-runs the search only when the box holds at least two characters.
        // For example, "a" does not trigger it but "ab" does. Enter and the search button run it
        // with any text.
        typeCombo.SelectionChanged += (_, _) => { if ((box.Text ?? "").Length >= 2) doSearch(); };
        var searchBtn = new Button { Content = Localization.Localize("search"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["EEPrimaryButton"], MinHeight = 38 };
        searchBtn.Click += (_, _) => doSearch();
        var searchRow = new Grid { ColumnSpacing = 8 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(typeCombo, 1);
        Grid.SetColumn(searchBtn, 2);
        searchRow.Children.Add(box);
        searchRow.Children.Add(typeCombo);
        searchRow.Children.Add(searchBtn);

        // Jump-to-date row
        var datePick = new DatePicker { Date = DateTimeOffset.Now };
        var jumpBtn = new Button { Content = Localization.Localize("jumpToDate"), MinHeight = 34 };
        jumpBtn.Click += async (_, _) =>
        {
            var d = datePick.Date;
            // The time of day is dropped. For example, a picked date at 15:30 becomes midnight of
            // that same day.
            var sod = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
            dlg?.Hide();
            // The view model loads back to that day; the list then scrolls to its first message.
            if (await ViewModel.JumpToDateAsync(sod) is { } m) await JumpToMessageAsync(m);
        };
        var jumpRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        jumpRow.Children.Add(datePick);
        jumpRow.Children.Add(jumpBtn);

        var panel = new StackPanel { Spacing = 10, Width = 460 };
        panel.Children.Add(searchRow);
        panel.Children.Add(jumpRow);
        panel.Children.Add(new ScrollViewer { Content = results, MaxHeight = 380 });

        dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("searchHistory"),
            Content = panel,
            CloseButtonText = Localization.Localize("close"),
        };
        await dlg.ShowAsync();
    }

    private async void DeleteSelectedAsync()
    {
        // The selection is captured before the confirmation dialog, so only messages selected at
        // this moment are deleted, whatever changes while the dialog is open.
        var items = ViewModel.Messages.Where(m => m.IsSelected).ToList();
        if (items.Count == 0)
        {
            ViewModel.Toast = Localization.Localize("pickMsgsFirst");
            return;
        }
        // Close is the default button, so pressing Enter cancels instead of deleting.
        var confirm = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = Localization.FormatText("deleteMsgsTitle", items.Count),
            Content = Localization.Localize("deleteMsgsBody"),
            PrimaryButtonText = Localization.Localize("delete"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
        };
        if (await confirm.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            return;
        foreach (var m in items)
        {
            // Each deletion runs on its own, and any exception is swallowed. One failure therefore
            // does not stop the rest, and select mode is left afterwards either way.
            try { await ViewModel.DeleteCommand.ExecuteAsync(m); } catch { }
        }
        ExitSelectMode();
    }

    private sealed partial class DialogOwnerContext
    {
        internal async void OnStickerItemClick(object sender, ItemClickEventArgs args)
        {
            // The dialog closes before the send starts. A click sends only when the item is a
            // TextBlock with non-empty text.
            dialog.Hide();
            if (args.ClickedItem is TextBlock tb && tb.Text.Length > 0)
                await Page.ViewModel.SendStickerAsync(tb.Text);
        }
    }

    private async void OnBotButtonClick(object sender, RoutedEventArgs e)
    {
        // When the Tag is not a BotButton, the click call is skipped, but the BotAction check
        // below still runs.
        if ((sender as Button)?.Tag is BotButton btn)
            await ViewModel.BotClickAsync(btn);
        // A button that asks for input leaves its action set (BotAction): the form takes it from there.
        if (ViewModel.BotAction is not null) await OpenBotFormAsync();
    }
}
