/*
 * Code-behind for the contacts page: it binds to one ContactsViewModel, refreshes it when the page
 * loads, and re-evaluates its compiled bindings whenever the application or group collections
 * change. Dialogs for creating a group and browsing the public group directory are built in code.
 * Chats open through ShellPage.Current.OpenChat, with a user id for direct chats or a group id for
 * group chats. The button handlers read the target user id from the button's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RenteZo.Data;
using RenteZo.ViewModels;

namespace RenteZo.Views;

public sealed partial class ContactsPage : Page
{
    public ContactsViewModel ViewModel { get; } = new();
    /// <summary>
    /// These computed Visibility properties raise no change notification, so they only stay current
    /// because the constructor calls Bindings.Update on collection changes.
    /// </summary>
    public Visibility HasApplications => UiHelper.Vis(ViewModel.Applications.Count > 0);
    public Visibility NoGroups => UiHelper.Vis(ViewModel.Groups.Count == 0);

    public ContactsPage()
    {
        InitializeComponent();
        // Bindings.Update re-evaluates every compiled binding, so a count change is picked up. For
        // example, when the first application arrives, Count goes from 0 to 1 and HasApplications
        // flips to visible.
        ViewModel.Applications.CollectionChanged += (_, _) => Bindings.Update();
        ViewModel.Groups.CollectionChanged += (_, _) => Bindings.Update();
        // The refresh runs each time Loaded is raised, not only on construction.
        Loaded += async (_, _) => await ViewModel.RefreshCommand.ExecuteAsync(null);
    }

    private void OnGroupSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListView lv || lv.SelectedItem is not GroupEntry g) return;
        // A group chat is opened with an empty user id and the group's id in the third argument.
        // Compare OnChat, which passes the user id and an empty group id.
        ShellPage.Current?.OpenChat("", g.Name, g.GroupId, "", g.FaceUrl);
    }

    private async void OnCreateGroup(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox
        {
            PlaceholderText = Localization.Localize("groupNamePlaceholder"),
            Style = (Style)Application.Current.Resources["EEInput"],
        };
        // Multiple selection lets SelectedItems collect the picked members. The list shows the
        // view model's Friends collection through the page's FriendPickTemplate.
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            MaxHeight = 320,
            ItemsSource = ViewModel.Friends,
            ItemTemplate = (DataTemplate)Resources["FriendPickTemplate"],
        };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("createGroup"),
            Content = new StackPanel
            {
                Spacing = 12, Width = 380,
                Children =
                {
                    nameBox,
                    new TextBlock { Text = Localization.Localize("pickMembers"), FontSize = 12, Opacity = 0.7 },
                    list,
                },
            },
            PrimaryButtonText = Localization.Localize("create"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Any result other than the primary button, such as Cancel or Escape, leaves without
        // creating anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var gname = nameBox.Text.Trim();
        var members = list.SelectedItems.OfType<FriendItem>()
            .Select(f => f.UserId).ToList();
        // Validation runs after the dialog has closed, so on a failed check the user only sees a
        // toast and must reopen the dialog.
        if (gname.Length == 0) { ViewModel.Toast = Localization.Localize("needGroupName"); return; }
        if (members.Count == 0) { ViewModel.Toast = Localization.Localize("needOneMember"); return; }
        var g = await ViewModel.CreateGroupAsync(gname, members);
        // The new group's chat opens only if creation returned a group with a non-empty id.
        if (g != null && !string.IsNullOrEmpty(g.GroupId))
            ShellPage.Current?.OpenChat("", g.Name, g.GroupId, "", g.FaceUrl);
    }

    private async void OnDiscoverGroups(object sender, RoutedEventArgs e)
    {
        var s = SessionStore.Load();
        // With no stored session, the handler returns without showing anything.
        if (s is null) return;
        List<BridgeApi.DirectoryItem> dir;
        // Any exception from the directory call is shown as a toast, and no dialog opens.
        try { dir = await BridgeApi.DirectoryListAsync(s.ImToken, s.UserId); }
        catch (Exception ex) { ViewModel.Toast = ex.Message; return; }
        // The ids of groups already in the view model are collected so that matching directory
        // rows start with a disabled "joined" button.
        var joined = ViewModel.Groups.Select(g => g.GroupId).ToHashSet();
        var panel = new StackPanel { Spacing = 8, Width = 400 };
        // An empty directory still opens the dialog, showing only this placeholder text.
        if (dir.Count == 0)
            panel.Children.Add(new TextBlock
                { Text = Localization.Localize("noPublicGroups"), Opacity = 0.6 });
        foreach (var g in dir)
        {
            // Each row has three columns: the avatar at auto width, the text column taking the
            // remaining space, and the join button at auto width.
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var face = new PersonPicture
            {
                Width = 38, Height = 38, DisplayName = g.Name,
                ProfilePicture = UiHelper.Img(g.FaceURL),
            };
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            col.Children.Add(new TextBlock
                { Text = g.Name, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            col.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(g.Intro)
                    ? Localization.FormatText("membersCount", g.MemberCount)
                    : Localization.FormatText("membersCount", g.MemberCount) + " · " + g.Intro,
                FontSize = 11.5, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var joinedAlready = joined.Contains(g.GroupID);
            var btn = new Button
            {
                Content = Localization.Localize(joinedAlready ? "joined" : "join"),
                FontSize = 12, IsEnabled = !joinedAlready,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The id is copied to a local so the click handler joins this row's group.
            var groupId = g.GroupID;
            btn.Click += async (_, _) =>
            {
                // The button is disabled during the request to block repeat clicks. It is
                // re-enabled only on failure, so a successful join leaves it disabled and labelled
                // "joined".
                btn.IsEnabled = false;
                bool ok = await ViewModel.JoinGroupAsync(groupId);
                if (ok) btn.Content = Localization.Localize("joined"); else btn.IsEnabled = true;
            };
            Grid.SetColumn(face, 0); Grid.SetColumn(col, 1); Grid.SetColumn(btn, 2);
            row.Children.Add(face); row.Children.Add(col); row.Children.Add(btn);
            panel.Children.Add(row);
        }
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("discoverGroups"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            CloseButtonText = Localization.Localize("close"),
        };
        // The dialog has only a close button, and joins happen while it stays open.
        await dlg.ShowAsync();
    }

    private async void OnAddFriend(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the button's Tag holds a string user id. The same rule applies to
        // OnAccept and OnRefuse.
        if (sender is Button { Tag: string uid })
            await ViewModel.AddFriendCommand.ExecuteAsync(uid);
    }

    private async void OnAccept(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string uid })
            await ViewModel.AcceptCommand.ExecuteAsync(uid);
    }

    private async void OnRefuse(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string uid })
            await ViewModel.RefuseCommand.ExecuteAsync(uid);
    }

    private void OnChat(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string uid }) return;
        // The display name and picture come from the search results. If the user is not found
        // there, the name falls back to the user id and the picture to an empty string.
        var f = ViewModel.SearchResults.FirstOrDefault(x => x.UserId == uid);
        ShellPage.Current?.OpenChat(uid, f?.Nickname ?? uid, "", "", f?.FaceUrl ?? "");
    }

    private async void OnFriendSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListView lv || lv.SelectedItem is not FriendItem f) return;
        // Clearing the selection lets the same friend be picked again. The resulting
        // SelectionChanged event has no selected item, so the guard above returns on it.
        lv.SelectedItem = null;
        await UserProfileDialog.ShowAsync(XamlRoot, f.UserId, f.Nickname, f.FaceUrl);
    }

    private void OnFriendRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The friend is taken from the DataContext of the element actually tapped, which is the
        // item template's data. Taps outside an item return early.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not FriendItem f) return;
        var flyout = new MenuFlyout();
        var prof = new MenuFlyoutItem
        {
            Text = Localization.Localize("viewProfile"),
            Icon = new FontIcon { Glyph = "\uE77B" },
        };
        prof.Click += async (_, _) => await UserProfileDialog.ShowAsync(XamlRoot, f.UserId, f.Nickname, f.FaceUrl);
        flyout.Items.Add(prof);
        var chat = new MenuFlyoutItem { Text = Localization.Localize("sendMsgBtn"), Icon = new FontIcon { Glyph = "\uE8BD" } };
        chat.Click += (_, _) => ShellPage.Current?.OpenChat(f.UserId, f.Nickname, "", "", f.FaceUrl);
        flyout.Items.Add(chat);
        flyout.Items.Add(new MenuFlyoutSeparator());
        var del = new MenuFlyoutItem
        {
            Text = Localization.Localize("deleteFriend"),
            Icon = new FontIcon { Glyph = "\uE74D" },
        };
        // The confirmation dialog makes Close the default button, so pressing Enter cancels the
        // deletion. The friend is deleted only if the user clicks the primary button.
        del.Click += async (_, _) =>
        {
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Localization.FormatText("deleteFriendTitle", f.Nickname),
                Content = Localization.Localize("deleteFriendBody"),
                PrimaryButtonText = Localization.Localize("delete"),
                CloseButtonText = Localization.Localize("cancel"),
                DefaultButton = ContentDialogButton.Close,
            };
            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
                await ViewModel.DeleteFriendAsync(f.UserId);
        };
        flyout.Items.Add(del);
        // The flyout opens at the tap point, measured relative to the element that was tapped.
        flyout.ShowAt((FrameworkElement)e.OriginalSource,
            e.GetPosition((UIElement)e.OriginalSource));
    }
}
