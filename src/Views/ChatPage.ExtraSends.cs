/*
 * Three click handlers on the chat page give extra ways to send: schedule a message for later,
 * send a friend's contact card, or send the draft with a visual effect. Each builds a
 * ContentDialog in code and waits on ShowAsync. The user's choice is read back from the dialog's
 * controls or from a local that button click lambdas set. The handler then passes that choice to a
 * ViewModel method. The schedule and effect handlers clear the draft, and the card handler leaves
 * it as it is.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteZo.Data;
using RenteZo.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinUiTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{

    private async void OnScheduleClick(object sender, RoutedEventArgs e)
    {
        // The content box starts with the current draft text, so a half-typed message can be
        // scheduled instead of sent.
        var box = new TextBox { PlaceholderText = Localization.Localize("scheduleContent"), Text = DraftBox.Text ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
        // The default time is one hour ahead, which passes the one-minute check made after the
        // dialog closes.
        var when = DateTimeOffset.Now.AddHours(1);
        var datePicker = new DatePicker { Date = when };
        var timePicker = new TimePicker { Time = when.TimeOfDay, ClockIdentifier = "24HourClock" };
        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(box);
        panel.Children.Add(datePicker);
        panel.Children.Add(timePicker);

        // 已有的待发定时消息（可取消）
        try
        {
            // Only entries whose status is empty or "pending" are listed. If the fetch throws, the
            // catch below swallows it and the dialog opens with just the new-message fields.
            var items = (await Data.BridgeApi.ScheduleListAsync(ViewModel.MyToken, ViewModel.MyUserId)).Where(x => x.Status == "" || x.Status == "pending").ToList();
            if (items.Count > 0)
            {
                panel.Children.Add(new TextBlock { Text = Localization.Localize("pendingScheduled"), FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) });
                foreach (var it in items)
                {
                    var grid = new Grid { ColumnSpacing = 8 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var txt = new TextBlock { Text = $"{UiHelper.TimeSmart((long)it.SendAt)} · {it.Text}", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                    var cancel = new Button { Content = Localization.Localize("cancel"), FontSize = 11 };
                    // Each cancel button captures its own entry's Id. Cancelling does not close
                    // the dialog or remove the row from it.
                    var sid = it.Id;
                    cancel.Click += async (_, _) => await ViewModel.CancelScheduleAsync(sid);
                    Grid.SetColumn(txt, 0); Grid.SetColumn(cancel, 1);
                    grid.Children.Add(txt); grid.Children.Add(cancel);
                    panel.Children.Add(grid);
                }
            }
        }
        catch { /* 列表拉取失败时仍允许新建 */ }

        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("scheduleMsg"), Content = new ScrollViewer { Content = panel, MaxHeight = 480 }, PrimaryButtonText = Localization.Localize("scheduleSend"), CloseButtonText = Localization.Localize("close"), DefaultButton = ContentDialogButton.Primary };
        // Any result other than Primary, such as the close button or Escape, exits with the draft
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Whitespace-only text counts as empty and only raises a toast.
        var text = box.Text.Trim(); if (text.Length == 0) { ViewModel.Toast = Localization.Localize("inputRequired"); return; }
        var d = datePicker.Date; var t = timePicker.Time;
        // Seconds are set to zero and the machine's current UTC offset is applied. For example, a
        // picked time of 14:30 becomes 14:30:00 on the picked day.
        var dt = new DateTimeOffset(d.Year, d.Month, d.Day, t.Hours, t.Minutes, 0, DateTimeOffset.Now.Offset);
        // The time must be more than one minute away. At 10:00:30, picking 10:01 gives 10:01:00,
        // which is not after 10:01:30, so it is rejected.
        if (dt <= DateTimeOffset.Now.AddMinutes(1)) { ViewModel.Toast = Localization.Localize("scheduleTimeTooEarly"); return; }
        // The time is sent as Unix milliseconds. Both the text box and the ViewModel draft are
        // cleared only when ScheduleAsync returns true.
        if (await ViewModel.ScheduleAsync(text, dt.ToUnixTimeMilliseconds())) { DraftBox.Text = ""; ViewModel.DraftText = ""; }
    }


    private async void OnSendCardClick(object sender, RoutedEventArgs e)
    {
        JsonArray friends;
        // If the friend list fails to load, a toast with the exception message is shown and no
        // dialog opens.
        try { friends = await Im.IMService.Shared.GetFriendListAsync(); }
        catch (Exception ex) { ViewModel.Toast = Localization.FormatText("opFailed", ex.Message); return; }
        var list = friends.OfType<JsonObject>().Select(FriendItem.FromJson).ToList();
        var panel = new StackPanel { Spacing = 2, Width = 360 };
        (string Id, string Nick, string Face)? picked = null;
        var dialog = new ContentDialog {
            XamlRoot = XamlRoot, Title = Localization.Localize("sendContactTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 400 },
            CloseButtonText = Localization.Localize("cancel"),
        };
        foreach (var f in list)
        {
            var nick = f.Nickname;
            var btn = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new PersonPicture { Width = 32, Height = 32, DisplayName = nick, ProfilePicture = UiHelper.Img(f.FaceUrl) });
            row.Children.Add(new TextBlock { Text = nick, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
            btn.Content = row;
            // The click stores the friend's id, nickname and face URL, then hides the dialog so
            // that ShowAsync returns.
            btn.Click += (_, _) => { picked = (f.UserId, nick, f.FaceUrl); dialog.Hide(); };
            panel.Children.Add(btn);
        }
        await dialog.ShowAsync();
        if (picked is null) return;
        await ViewModel.SendContactCardAsync(picked.Value.Id, picked.Value.Nick, picked.Value.Face);
    }


    private async void OnEffectClick(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 2, Width = 300 };
        string? picked = null;
        var dialog = new ContentDialog {
            XamlRoot = XamlRoot, Title = Localization.Localize("effectPickTitle"),
            Content = panel, CloseButtonText = Localization.Localize("cancel"),
        };
        // The first value of each pair is the effect key passed to SendEffectAsync, and the second
        // is its localized button label.
        var effects = new[] {
            ("confetti", Localization.Localize("fxConfetti")),
            ("fire", Localization.Localize("fxFire")),
            ("hearts", Localization.Localize("fxHearts")),
            ("fireworks", Localization.Localize("fxFireworks")),
            ("snow", Localization.Localize("fxSnow")),
            ("balloons", Localization.Localize("fxBalloons")),
            ("money", Localization.Localize("fxMoney")),
        };
        foreach (var (effect, label) in effects)
        {
            var btn = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(8, 8, 8, 8) };
            btn.Click += (_, _) => { picked = effect; dialog.Hide(); };
            panel.Children.Add(btn);
        }
        await dialog.ShowAsync();
        if (picked == null) return;
        // The text comes from ViewModel.DraftText, not from DraftBox. An empty or whitespace draft
        // falls back to "🎉", so an effect is always sent with some text.
        var draftText = ViewModel.DraftText?.Trim() ?? "";
        if (string.IsNullOrEmpty(draftText)) draftText = "🎉";
        // The draft is cleared before the send is awaited, whatever the send's outcome.
        ViewModel.DraftText = "";
        await ViewModel.SendEffectAsync(draftText, picked);
    }
}
