/*
 * Builds the pinned-announcement strip, runs message multi-select and forwarding, starts voice
 * transcription and renders poll results for the chat page. The context-menu handlers act on
 * _menuTarget, the message the menu was opened for. Select mode is kept in _selMode and in each
 * message's Selecting and IsSelected flags, which OnMenuMultiSelect sets and ExitSelectMode
 * clears. Batch forwarding asks for one target through PickForwardTargetAsync and sends the
 * selected messages oldest first. Poll rendering is static and appends rows to a panel that the
 * caller supplies.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Messaging;
using RenteZo.Data;
using RenteZo.ViewModels;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    // ----- 群公告 -----
    private void RebuildPinnedPanel()
    {
        // Clearing first lets the method run again and again: each unpin calls it so the panel is
        // rebuilt from whatever PinnedList then holds.
        PinnedPanel.Children.Clear();
        // Only owners or admins get an unpin button; other members see the text alone.
        bool canUnpin = _amGroupOwner || _amGroupAdmin;
        foreach (var p in ViewModel.PinnedList)
        {
            var row = new Grid { ColumnSpacing = 8 };
            // The text takes the remaining width (star column), and the button column sizes to its
            // content.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var txt = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["EEInkSoftBrush"],
                VerticalAlignment = VerticalAlignment.Center
            };
            txt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"📌 {p.Author}：", FontWeight = FontWeights.SemiBold });
            txt.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = p.Text });
            row.Children.Add(txt);
            if (canUnpin)
            {
                var u = new Button
                {
                    Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
                    Padding = new Thickness(5),
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                ToolTipService.SetToolTip(u, Localization.Localize("convUnpin"));
                // The id is copied into a local so each row's handler unpins its own announcement.
                var id = p.ClientMsgId;
                u.Click += async (_, _) => { await ViewModel.UnpinAsync(id); RebuildPinnedPanel(); };
                Grid.SetColumn(u, 1);
                row.Children.Add(u);
            }
            PinnedPanel.Children.Add(row);
        }
    }

    // ----- 转发 / 多选 -----
    private async void OnMenuForward(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        // The local keeps the same message across the awaited picker, whatever _menuTarget holds
        // by then.
        var m = _menuTarget;
        // Secret messages are refused with a toast before any picker opens.
        if (m.IsSecret) { ViewModel.Toast = Localization.Localize("secretNoForward"); return; }
        var target = await PickForwardTargetAsync();
        // A null target means the picker gave no choice, so nothing is forwarded.
        if (target == null) return;
        await ViewModel.ForwardAsync(m, target.Value.Item1, target.Value.Item2);
    }

    private void OnMenuMultiSelect(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        _selMode = true;
        // Every message shows its checkbox, and the message the menu was opened on starts out
        // selected.
        foreach (var m in ViewModel.Messages) m.Selecting = true;
        _menuTarget.IsSelected = true;
        SelectBar.Visibility = Visibility.Visible;
        // Since ExitSelectMode cleared all selections, this normally shows a count of 1.
        UpdateSelectCount();
    }

    private void OnExitSelectMode(object sender, RoutedEventArgs e) => ExitSelectMode();

    private void ExitSelectMode()
    {
        _selMode = false;
        foreach (var m in ViewModel.Messages)
        {
            m.Selecting = false;
            // Clearing IsSelected here means the next select session starts empty.
            m.IsSelected = false;
        }
        SelectBar.Visibility = Visibility.Collapsed;
    }

    private void OnSelectCheckChanged(object sender, RoutedEventArgs e)
    {
        // Only a checkbox bound to a ChatMessage changes a selection, but the count is refreshed
        // either way.
        if (sender is CheckBox cb && cb.DataContext is ChatMessage m)
            m.IsSelected = cb.IsChecked == true;
        UpdateSelectCount();
    }

    private void UpdateSelectCount()
    {
        // This counts revoked messages too, which batch forwarding later skips.
        var n = ViewModel.Messages.Count(m => m.IsSelected);
        SelectCountText.Text = Localization.FormatText("selectedCount", n);
    }

    private async void OnBatchForward(object sender, RoutedEventArgs e)
    {
        // Revoked messages are dropped and the rest sorted by SendTime, so they arrive in their
        // original order.
        var msgs = ViewModel.Messages.Where(m => m.IsSelected && !m.IsRevoked).OrderBy(m => m.SendTime).ToList();
        if (msgs.Count == 0) { ViewModel.Toast = Localization.Localize("pickMsgsFirst"); return; }
        // A single secret message blocks the whole batch.
        if (msgs.Any(m => m.IsSecret)) { ViewModel.Toast = Localization.Localize("secretNoForward"); return; }
        var target = await PickForwardTargetAsync();
        if (target == null) return;
        int ok = 0;
        foreach (var m in msgs)
        {
            // A failure is swallowed so the other messages still go; ok counts only successes,
            // e.g. 3 sent of 4 selected.
            try { await ViewModel.ForwardAsync(m, target.Value.Item1, target.Value.Item2); ok++; }
            catch { }
        }
        ViewModel.Toast = Localization.FormatText("forwardedCount", ok, msgs.Count);
        // Select mode ends even when some forwards failed.
        ExitSelectMode();
    }

    // ===== 语音转文字 =====
    private async void OnMenuTranscribe(object sender, RoutedEventArgs e)
    {
        // Does nothing when no menu target is set.
        if (_menuTarget != null) await ViewModel.TranscribeAsync(_menuTarget);
    }

    // ===== 投票 =====
    private static void AppendPollResults(Microsoft.UI.Xaml.Controls.StackPanel panel, RenteZo.Data.BridgeApi.Poll poll)
    {
        // The floor of 1 avoids dividing by zero when nobody has voted, so every percentage is
        // then 0.
        int total = Math.Max(1, poll.Counts.Sum());
        for (int i = 0; i < poll.Options.Count; i++)
        {
            // If Counts is shorter than Options, the missing options count as 0 votes.
            int c = i < poll.Counts.Count ? poll.Counts[i] : 0;
            bool voted = poll.MyVote.Contains(i);
            // Example: counts 3 and 1 give total 4, so 75% and 25%, shown without decimals.
            double pct = c * 100.0 / total;
            var row = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3 };
            row.Children.Add(new TextBlock
            {
                Text = $"{poll.Options[i]}{(voted ? Localization.Localize("myVoteTag") : "")} — {Localization.FormatText("votesCount", c)} ({pct:0}%)",
                FontSize = 13,
                FontWeight = voted ? FontWeights.SemiBold : FontWeights.Normal
            });
            row.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressBar { Value = pct, Maximum = 100, Height = 6 });
            panel.Children.Add(row);
        }
        // The footer uses TotalVoters, not the summed counts, and adds a suffix for anonymous
        // polls.
        panel.Children.Add(new TextBlock
        {
            Text = Localization.FormatText("pollParticipants", poll.TotalVoters) + (poll.Anonymous ? " · " + Localization.Localize("anonymousSuffix") : ""),
            FontSize = 11.5,
            Opacity = 0.6
        });
    }
}
