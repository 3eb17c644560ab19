/*
 * Builds two group dialogs for the chat page from live IM data. The member dialog shows one row
 * per member, with a role tag and mute state. Where the current user's owner or admin flags allow
 * it, a row also gets a menu of admin, mute, transfer and kick actions. Choosing invite opens a
 * multi-select list of friends not yet in the group. The settings dialog opens with its controls
 * disabled and enables them once the group's state has loaded. On save, it writes only the values
 * that changed.
 */
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    // —— 群成员管理 ——
    private async void ShowGroupMembers(object sender, RoutedEventArgs e)
    {
        // Both entry points return at once for one-to-one chats.
        if (!ViewModel.IsGroup) return;
        // One request fetches the first 200 members from offset 0, so the title count, the rows
        // and memberIds cover at most that many.
        var arr = await IMService.Shared.GetGroupMemberListAsync(ViewModel.GroupId, 0, 200);
        // Kept until after the dialog closes, so the invite list can leave out anyone already
        // shown as a member.
        var memberIds = new HashSet<string>(arr.OfType<System.Text.Json.Nodes.JsonObject>()
            .Select(o => (string?)o["userID"] ?? ""));
        var panel = new StackPanel { Spacing = 2, Width = 400 };
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.FormatText("groupMembersTitle", arr.Count),
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = Localization.Localize("inviteFriends"),
            CloseButtonText = Localization.Localize("close"),
        };
        // Taken once, so every row judges its mute against the same moment: a member is muted
        // while muteEndTime, in milliseconds, is later than this.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var mo in arr.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            var uid = (string?)mo["userID"] ?? "";
            var nick = (string?)mo["nickname"] ?? uid;
            var face = (string?)mo["faceURL"] ?? "";
            // A missing roleLevel falls back to 20, which is below both the admin check (60) and
            // the owner check (100).
            var role = (int?)mo["roleLevel"] ?? 20;
            var muteEnd = (long?)mo["muteEndTime"] ?? 0;
            var muted = muteEnd > nowMs;
            var row = new Grid
            {
                Padding = new Thickness(4), ColumnSpacing = 10,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            // Tapping anywhere on the row opens the profile card, which first hides this dialog.
            row.Tapped += (_, __) => OpenUserCard(uid, nick, face);
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pp = new PersonPicture { Width = 34, Height = 34, DisplayName = nick, ProfilePicture = UiHelper.Img(face) };
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The owner or admin tag is appended straight after the nickname, followed by the
            // muted tag when it applies.
            var tag = role == 100 ? Localization.Localize("roleOwnerTag") : role == 60 ? Localization.Localize("roleAdminTag") : "";
            info.Children.Add(new TextBlock { Text = nick + tag + (muted ? Localization.Localize("mutedTag") : ""), FontSize = 13.5 });
            Grid.SetColumn(pp, 0); Grid.SetColumn(info, 1);
            row.Children.Add(pp); row.Children.Add(info);
            // The manage button appears only for other users whom the viewer outranks. An owner
            // sees it on every non-owner. An admin sees it only on rows below 60, so two admins
            // get no button on each other's rows.
            if (uid != _args?.Me.UserId && ((_amGroupOwner && role < 100) || (_amGroupAdmin && role < 60)))
            {
                var menu = new MenuFlyout();
                // Only the owner may grant or revoke admin. The item shown flips on whether this
                // member is already at 60.
                if (_amGroupOwner)
                {
                    if (role == 60)
                        AddMenuItem(menu, Localization.Localize("revokeAdmin"), () => IMService.Shared.SetGroupAdminAsync(ViewModel.GroupId, uid, false), Localization.Localize("revokedAdmin"));
                    else
                        AddMenuItem(menu, Localization.Localize("setAdmin"), () => IMService.Shared.SetGroupAdminAsync(ViewModel.GroupId, uid, true), Localization.Localize("setAdminDone"));
                }
                // Muting passes 600 and unmuting passes 0. The row's current mute state picks
                // which of the two is offered.
                if (muted)
                    AddMenuItem(menu, Localization.Localize("unmuteMember"), () => IMService.Shared.MuteGroupMemberAsync(ViewModel.GroupId, uid, 0), Localization.Localize("unmutedMember"));
                else
                    AddMenuItem(menu, Localization.Localize("mute10min"), () => IMService.Shared.MuteGroupMemberAsync(ViewModel.GroupId, uid, 600), Localization.Localize("muted10min"));
                // Transfer uses its own handler instead of AddMenuItem, so it shows its own toast
                // and reloads the header here.
                if (_amGroupOwner)
                {
                    var transferItem = new MenuFlyoutItem { Text = Localization.Localize("transferOwner") };
                    transferItem.Click += async (_, __) =>
                    {
                        // LoadGroupHeaderAsync is started without awaiting. Any failure from the
                        // transfer call is shown as the toast text.
                        try { await IMService.Shared.TransferGroupOwnerAsync(ViewModel.GroupId, uid); ViewModel.Toast = Localization.Localize("transferred"); LoadGroupHeaderAsync(); }
                        catch (Exception ex) { ViewModel.Toast = ex.Message; }
                    };
                    menu.Items.Add(transferItem);
                }
                menu.Items.Add(new MenuFlyoutSeparator());
                AddMenuItem(menu, Localization.Localize("kickMember"), () => IMService.Shared.KickGroupMemberAsync(ViewModel.GroupId, uid), Localization.Localize("kicked"));
                var manage = new Button { Content = Localization.Localize("manage"), FontSize = 11, Flyout = menu };
                Grid.SetColumn(manage, 2);
                row.Children.Add(manage);
            }
            panel.Children.Add(row);
        }
        // The rows are all built before showing. Closing the dialog any way other than the invite
        // button ends the method.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // 邀请：列出当前不在群里的好友
        var friends = (await IMService.Shared.GetFriendListAsync()).OfType<System.Text.Json.Nodes.JsonObject>()
            .Select(FriendItem.FromJson).Where(f => !memberIds.Contains(f.UserId)).ToList();
        // When every friend is already in memberIds, a toast replaces the picker.
        if (friends.Count == 0) { ViewModel.Toast = Localization.Localize("allFriendsInGroup"); return; }
        var pick = new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            MaxHeight = 360,
            ItemsSource = friends,
            ItemTemplate = (DataTemplate)Resources["InvitePickTemplate"],
        };
        var inviteDlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("inviteFriendsTitle"),
            Content = pick,
            PrimaryButtonText = Localization.Localize("invite"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await inviteDlg.ShowAsync() != ContentDialogResult.Primary) return;
        // Reads the selection after the picker closes. Pressing invite with nothing selected sends
        // no request.
        var ids = pick.SelectedItems.OfType<FriendItem>().Select(f => f.UserId).ToList();
        if (ids.Count == 0) return;
        try
        {
            await IMService.Shared.InviteToGroupAsync(ViewModel.GroupId, ids);
            ViewModel.Toast = Localization.Localize("invited");
            // The header reload runs only after a successful invite and is not awaited.
            LoadGroupHeaderAsync();
        }
        catch (Exception ex) { ViewModel.Toast = ex.Message; }
    }

    // —— 群设置（全员禁言 + 慢速模式） ——
    private async void ShowGroupSettings(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsGroup) return;
        var muteAll = new ToggleSwitch { Header = Localization.Localize("muteAll"), IsEnabled = false };
        var slow = new ComboBox
        {
            Header = Localization.Localize("slowMode"),
            ItemsSource = new List<string> { Localization.Localize("off"), Localization.Localize("secs10"), Localization.Localize("secs30"), Localization.Localize("secs60") },
            SelectedIndex = 0,
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("groupSettings"),
            Content = new StackPanel { Spacing = 16, Width = 340, Children = { muteAll, slow } },
            PrimaryButtonText = Localization.Localize("save"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // The dialog is shown before the group info is fetched, and its task is awaited later. The
        // user sees disabled controls until the loaded values are filled in.
        var showTask = dlg.ShowAsync();
        // 加载当前状态
        int slowVal = 0;
        bool muteVal = false;
        // This keeps the whole parsed "ex" object, so saving the slow-mode delay writes back the
        // other keys unchanged. If "ex" is empty, only slowModeSec is written; if it could not be
        // read, or is not a JSON object, it stays null and slow mode is not offered.
        System.Text.Json.Nodes.JsonObject? ex = null;
        // Any failure here is swallowed. The switch then starts off, slow mode shows "off", and ex
        // stays null.
        try
        {
            var arr = await IMService.Shared.GetGroupsInfoAsync(new IdList<string>(ViewModel.GroupId));
            var g = arr.FirstOrDefault() as System.Text.Json.Nodes.JsonObject;
            // A group status of 3 is read as mute-all. A missing group or status reads as false.
            muteVal = (int?)g?["status"] == 3;
            var exStr = (string?)g?["ex"] ?? "";
            // An empty "ex" string gives a fresh object, so slow mode can still be set. A
            // non-object JSON value leaves ex null.
            if (exStr.Length == 0) ex = new();
            else if (System.Text.Json.Nodes.JsonNode.Parse(exStr) is System.Text.Json.Nodes.JsonObject o)
            {
                ex = o;
                slowVal = (int?)o["slowModeSec"] ?? 0;
            }
        }
        catch { }
        muteAll.IsOn = muteVal;
        // Only 10, 30 and 60 have entries; any other stored delay shows as "off", and is kept
        // unless another entry is picked.
        var shownSlow = slow.SelectedIndex = slowVal == 10 ? 1 : slowVal == 30 ? 2 : slowVal == 60 ? 3 : 0;
        // The mute switch is enabled even if loading failed, and then starts from false.
        muteAll.IsEnabled = true;
        // Slow mode can only be changed when there is an object to write it back into.
        slow.IsEnabled = ex != null;
        if (await showTask != ContentDialogResult.Primary) return;
        try
        {
            // Mute-all is sent only when the switch differs from the loaded value. For example,
            // toggling it on and back off sends nothing.
            if (muteAll.IsOn != muteVal)
                await IMService.Shared.MuteGroupAsync(ViewModel.GroupId, muteAll.IsOn);
            int sec = slow.SelectedIndex switch { 1 => 10, 2 => 30, 3 => 60, _ => 0 };
            // Compared with the index shown at load, not with slowVal. A stored 45 shows index 0,
            // so leaving it untouched writes nothing and keeps 45.
            if (slow.SelectedIndex != shownSlow)
            {
                // ex is non-null here, because the combo box is disabled when ex is null and its
                // index stays at shownSlow.
                ex!["slowModeSec"] = sec;
                await IMService.Shared.SetGroupExAsync(ViewModel.GroupId, ex.ToJsonString());
            }
            // Reached even when nothing changed. A failure in either write shows the save-failed
            // text instead.
            ViewModel.Toast = Localization.Localize("groupSettingsSaved");
        }
        catch (Exception ex2) { ViewModel.Toast = Localization.FormatText("saveFailed", ex2.Message); }
    }

    // A member row's menu item, run through MemberListContext's toast and header reload.
    private void AddMenuItem(MenuFlyout menu, string text, Func<Task> action, string done)
    {
        // Each menu item gets its own context pair. The menu travels in a MemberMenuContext passed
        // by reference.
        var ctx = new MemberMenuContext { menu = menu };
        new MemberListContext { Page = this }.AddMenuItem(text, action, done, ref ctx);
    }

    // The member list is a ContentDialog and only one may be open, so it closes before the card opens.
    private void OpenUserCard(string uid, string nick, string face)
    {
        // Every open popup on this XamlRoot whose child is a ContentDialog is hidden. The card is
        // then started without awaiting it.
        foreach (var p in VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot)) if (p.Child is ContentDialog d) d.Hide();
        _ = UserProfileDialog.ShowAsync(XamlRoot, uid, nick, face);
    }

}
