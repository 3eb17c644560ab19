/*
 * Builds and shows a profile card dialog for one user: an avatar inside a gradient ring, the
 * display name, a status row that starts hidden, and the user ID with a copy button. Message,
 * voice and video buttons appear for anyone other than the signed-in user. The dialog opens at
 * once with the name and face passed in. A local function then fetches the server profile and, for
 * other human users, the online or last-seen status, and posts any updates to the dialog's
 * dispatcher queue. ShowAsync completes when the dialog closes, and CreateActionButton supplies
 * the styled icon-and-label buttons for the actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenteZo.Data;
using RenteZo.Im;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace RenteZo.Views;

/// <summary>用户/机器人主页弹窗：大头像 + 昵称 + 可选中的 ID（点旁边按钮复制） + 发消息。
/// <para>异步补全昵称和头像（从服务器取最新），不阻塞弹窗打开。</para></summary>
public static class UserProfileDialog
{
    /// <param name="chat">The chat the card was opened from: its message button then only closes the card when that
    /// chat is already the one-to-one chat with this user.</param>
    public static async System.Threading.Tasks.Task ShowAsync(
        Microsoft.UI.Xaml.XamlRoot xamlRoot, string userId, string name = "", string faceUrl = "", RenteZo.ViewModels.ChatViewModel? chat = null)
    {
        // An empty user ID shows nothing. isSelf compares against the stored session; with no
        // session, me is null, so isSelf is false and the later status lookup is skipped.
        if (string.IsNullOrEmpty(userId)) return;
        var me = SessionStore.Load();
        bool isSelf = me?.UserId == userId;
        // Only these two IDs count as bots; they get the message button but no call buttons and no
        // status lookup.
        bool isBot = userId is "bot_ai" or "bot_manager";
        // With no name passed, the ID serves as the display name until a server nickname arrives.
        var display = string.IsNullOrEmpty(name) ? userId : name;

        var body = new StackPanel { Spacing = 5, Width = 320, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center };
        var avatar = new PersonPicture { Width = 96, Height = 96, DisplayName = display, ProfilePicture = UiHelper.Img(faceUrl) };
        // Two nested circles: the 112-pixel outer border shows the gradient, and the 104-pixel
        // inner card-colored border leaves a 4-pixel ring around the 96-pixel picture.
        body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 112, Height = 112, CornerRadius = new CornerRadius(56), Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEBrandGradientBrush"],
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 8),
            Child = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 104, Height = 104, CornerRadius = new CornerRadius(52), Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EECardBrush"],
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = avatar
            }
        });
        // nameText is captured by the action handlers, so a message or call started after the
        // profile loads uses the fetched nickname rather than the initial display value.
        var nameText = new TextBlock
        {
            Text = display, FontSize = 19, FontWeight = FontWeights.SemiBold,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEInkBrush"],
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300
        };
        body.Children.Add(nameText);

        // 在线/上次见 状态行（异步填充）
        var statusDot = new Microsoft.UI.Xaml.Controls.Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEOkBrush"], VerticalAlignment = VerticalAlignment.Center };
        var statusText = new TextBlock { Text = "", FontSize = 12, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEInkSoftBrush"], VerticalAlignment = VerticalAlignment.Center };
        // Collapsed until LoadProfileAsync has a status text, so a user with no known status never
        // shows an empty row.
        var statusRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        statusRow.Children.Add(statusDot);
        statusRow.Children.Add(statusText);
        body.Children.Add(statusRow);

        // ID（可选中 + 复制）
        var idText = new TextBlock
        {
            Text = userId, FontSize = 12.5, FontFamily = new FontFamily("Consolas"),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEInkBrush"], VerticalAlignment = VerticalAlignment.Center, IsTextSelectionEnabled = true
        };
        var copyIcon = new FontIcon { Glyph = "\uE8C8", FontSize = 12, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EETextWeakBrush"] };
        var copyBtn = new Microsoft.UI.Xaml.Controls.Button { Content = copyIcon, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(5), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        // Shows the confirmation glyph and brush for 1.4 seconds, then restores the original icon.
        // Clicking again in that time starts another delay, and whichever delay finishes first
        // restores the icon.
        copyBtn.Click += async (_, _) =>
        {
            var dp = new DataPackage(); dp.SetText(userId); Clipboard.SetContent(dp);
            copyIcon.Glyph = "\uE73E"; copyIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEOkBrush"];
            await System.Threading.Tasks.Task.Delay(1400);
            copyIcon.Glyph = "\uE8C8"; copyIcon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EETextWeakBrush"];
        };
        // Three columns: the ID label and the copy button size to their content, and the ID text
        // takes the remaining width between them.
        var idGrid = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 6, 6, 6) };
        idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        idGrid.Children.Add(new TextBlock { Text = "ID", FontSize = 12, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EETextWeakBrush"], VerticalAlignment = VerticalAlignment.Center });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(idText, 1); Microsoft.UI.Xaml.Controls.Grid.SetColumn(copyBtn, 2);
        idGrid.Children.Add(idText); idGrid.Children.Add(copyBtn);
        body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEInputBgBrush"], CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 10, 0, 0), Child = idGrid
        });

        // The action row is added to body only for other users, so the signed-in user's own card
        // has just the close button.
        var dialog = new ContentDialog { XamlRoot = xamlRoot, Content = body, CloseButtonText = Localization.Localize("close") };

        if (!isSelf)
        {
            var actions = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 2)
            };
            var msgBtn = CreateActionButton("\uE8BD", Localization.Localize("sendMsgBtn"));
            // Hides the card first. If the card was opened from the non-group chat whose peer is
            // this user, hiding is all it does; otherwise the shell opens the one-to-one chat with
            // the current name and the face URL passed in.
            msgBtn.Click += (_, _) => { dialog.Hide(); if (chat is { IsGroup: false } && chat.PeerId == userId) return; ShellPage.Current?.OpenChat(userId, nameText.Text, "", "", faceUrl, ""); };
            actions.Children.Add(msgBtn);
            // 机器人不能打电话
            if (!isBot)
            {
                var voiceBtn = CreateActionButton("\uE717", Localization.Localize("voice"));
                // A call starts only when the call service reports no call in progress; otherwise
                // the click just closes the card.
                voiceBtn.Click += async (_, _) => { dialog.Hide(); if (!Call.CallService.Shared.InCall) { await Call.CallService.Shared.StartOutgoingAsync(userId, nameText.Text, faceUrl, "voice"); } };
                actions.Children.Add(voiceBtn);
                var videoBtn = CreateActionButton("\uE714", Localization.Localize("video"));
                videoBtn.Click += async (_, _) => { dialog.Hide(); if (!Call.CallService.Shared.InCall) { await Call.CallService.Shared.StartOutgoingAsync(userId, nameText.Text, faceUrl, "video"); } };
                actions.Children.Add(videoBtn);
            }
            body.Children.Add(actions);
        }

        // 显示弹窗，同时异步补全资料和在线状态
        var showTask = dialog.ShowAsync();
        // The dialog is started before the profile is loaded so it opens without waiting on the
        // network. The load task is discarded, and only the dialog's close is awaited, so closing
        // the card does not cancel the load.
        _ = LoadProfileAsync();
        await showTask;

        async System.Threading.Tasks.Task LoadProfileAsync()
        {
            try
            {
                // Takes the first returned object and reads nickname and faceURL from its
                // publicInfo object when present, or from the object itself otherwise. Empty
                // values leave the initial name and picture in place.
                var users = await IMService.Shared.GetUsersInfoAsync(new[] { userId });
                if (users.FirstOrDefault() is JsonObject ju && ((ju["publicInfo"] as JsonObject) ?? ju) is JsonObject pub)
                {
                    var nick = (string?)pub["nickname"] ?? "";
                    var face = (string?)pub["faceURL"] ?? "";
                    // Control changes go through the dialog's dispatcher queue so they run on the
                    // thread that owns the controls.
                    dialog.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (!string.IsNullOrEmpty(nick)) { nameText.Text = nick; avatar.DisplayName = nick; }
                        if (!string.IsNullOrEmpty(face)) avatar.ProfilePicture = UiHelper.Img(face);
                    });
                }
            }
            catch { }

            // A failure in the profile fetch is swallowed, and the status lookup still runs. The
            // lookup is skipped for self, for bots and when no session is stored, because the
            // presence call needs the session's token and user ID.
            if (isSelf || isBot || me is null) return;

            try
            {
                var subs = await RenteZo.Im.IMService.Shared.SubscribeUsersStatusAsync(new[] { userId });
                // The user is online when any returned status object has status 1, and only then
                // is presence not queried.
                bool online = subs.OfType<JsonObject>().Any(s => (int?)s["status"] == 1);
                string text = "";
                if (online)
                {
                    text = Localization.Localize("online");
                }
                else
                {
                    // Otherwise the presence service supplies a last-seen timestamp. A missing
                    // entry gives 0, and a value of 0 or less leaves text empty, so the row stays
                    // hidden.
                    var presence = await RenteZo.Data.BridgeApi.PresenceGetAsync(me.ImToken, me.UserId, new List<string> { userId });
                    long ts = presence.GetValueOrDefault(userId);
                    if (ts > 0) text = Localization.FormatText("lastSeenAt", UiHelper.TimeSmart(ts));
                }
                if (text.Length == 0) return;
                dialog.DispatcherQueue.TryEnqueue(() =>
                {
                    statusText.Text = text;
                    // When online, the OK brush colors both the dot and the text. For last seen,
                    // only the dot takes the weak brush and the text keeps its soft ink.
                    var mark = online ? "EEOkBrush" : "EETextWeakBrush";
                    var brush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[mark];
                    statusDot.Background = brush; if (online) statusText.Foreground = brush;
                    statusRow.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a 92 by 64 button whose content stacks the glyph above the label, both centered and
    /// in the accent brush on the light accent background.
    /// </summary>
    internal static Microsoft.UI.Xaml.Controls.Button CreateActionButton(string glyph, string label)
    {
        var panel = new StackPanel { Spacing = 6, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center };
        panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEAccentBrush"], HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEAccentBrush"], HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center });
        return new Microsoft.UI.Xaml.Controls.Button
        {
            Content = panel, Width = 92, Height = 64, CornerRadius = new CornerRadius(14),
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEAccentLightBrush"], BorderThickness = new Thickness(0), Padding = new Thickness(0)
        };
    }
}
