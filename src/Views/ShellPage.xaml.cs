/*
 * Runs the signed-in shell: a NavigationView switches between the chats pane (conversation list
 * beside a chat frame) and a tab host that builds the contacts, moments and me pages on first use
 * and then keeps them. The page sets the static Current to itself so other code can call OpenChat
 * or CloseCurrentChat on it. Navigating in starts a one-minute presence heartbeat. Navigating out
 * stops the heartbeat, closes the chat and disposes the list view models. OpenChat,
 * CloseCurrentChat and the width handler all end in ApplyLayout, which uses IsNarrow and whether a
 * ChatPage is in the frame to decide which columns show.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using RenteZo.Data;
using RenteZo.ViewModels;

namespace RenteZo.Views;

/// <summary>
/// 登录后的外壳：会话 / 通讯录 / 朋友圈 / 我 四个标签；会话标签左侧列表、右侧聊天。
/// </summary>
public sealed partial class ShellPage : Page
{
    /// <summary>Below this width the list and the chat no longer fit side by side: one shows at a time.</summary>
    private const double NarrowWidth = 720;

    public static ShellPage? Current { get; private set; }

    public ConversationListViewModel List { get; } = new();

    public bool IsNarrow { get; private set; }

    private ContactsPage? _contacts;
    private MomentsPage? _moments;
    private MePage? _me;
    /// <summary>
    /// Created anew by StartPresence on each navigation in; OnNavigatedFrom stops it and sets it
    /// back to null.
    /// </summary>
    private DispatcherQueueTimer? _presenceTimer;

    public ShellPage()
    {
        InitializeComponent();
        Current = this;
        Nav.SelectedItem = ChatsItem;
        Loaded += async (_, _) => await List.LoadCommand.ExecuteAsync(null);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Set again here as well as in the constructor, so a shell that comes back into view
        // becomes Current again after OnNavigatedFrom cleared it.
        Current = this;
        StartPresence();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // The timer is stopped before the reference is dropped, because an unstopped timer would
        // keep sending beats after sign-out.
        _presenceTimer?.Stop();
        _presenceTimer = null;
        // Leaving the shell (sign-out) closes the chat and detaches the lists from IMService's events.
        CloseCurrentChat();
        List.Dispose();
        _contacts?.ViewModel.Dispose();
        // Cleared only while it still points here, so another shell that has since become Current
        // is not unset.
        if (Current == this) Current = null;
    }

    /// <summary>While signed in, tells the bridge once a minute that the user is here.</summary>
    private void StartPresence()
    {
        _presenceTimer = DispatcherQueue.CreateTimer();
        _presenceTimer.Interval = TimeSpan.FromMinutes(1);
        _presenceTimer.IsRepeating = true;
        // The task is discarded on purpose; a failing beat call is swallowed inside BeatAsync.
        _presenceTimer.Tick += (_, _) => _ = BeatAsync();
        _presenceTimer.Start();
        // The first beat goes out at once instead of a minute after entering the shell.
        _ = BeatAsync();

        static async Task BeatAsync()
        {
            // With no stored session there is no user to report, so this beat is skipped while the
            // timer keeps running.
            if (SessionStore.Load() is not { } s) return;
            try { await BridgeApi.PresenceBeatAsync(s.ImToken, s.UserId); } catch { }
        }
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The selected item's Tag picks the view; with no selection or an unknown tag, the chats
        // pane hides and TabHost shows with no content.
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        ChatsPane.Visibility = UiHelper.Vis(tag == "chats");
        TabHost.Visibility = UiHelper.Vis(tag != "chats");
        // Each tab page is built on its first visit and reused afterwards, so its state survives
        // switching tabs.
        TabHost.Content = tag switch
        {
            "contacts" => _contacts ??= new ContactsPage(),
            "moments" => _moments ??= new MomentsPage(),
            "me" => _me ??= new MePage(),
            _ => null,
        };
    }

    private void OnConversationClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ConversationItem c)
            OpenChat(c.UserId, c.ShowName, c.GroupId, c.ConversationId, c.FaceUrl, c.DraftText);
    }

    private void OnConversationRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // A right-tap lands on an inner element of the item template, whose DataContext is the
        // conversation; anything else gets no menu.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not ConversationItem c) return;
        var flyout = new MenuFlyout();
        // Each entry localizes its key and awaits its action on click; for toggles, the key and
        // argument come from the current state, e.g. a pinned item offers convUnpin with
        // PinAsync(c, false).
        void Add(string key, Func<Task> act)
        {
            var item = new MenuFlyoutItem { Text = Localization.Localize(key) };
            item.Click += async (_, _) => await act();
            flyout.Items.Add(item);
        }
        Add(c.IsPinned ? "convUnpin" : "convPin", () => List.PinAsync(c, !c.IsPinned));
        Add(c.IsMuted ? "convUnmute" : "convMute", () => List.MuteAsync(c, !c.IsMuted));
        Add(c.IsArchived ? "unarchive" : "archive", () => List.ArchiveAsync(c, !c.IsArchived));
        Add("markRead", () => List.MarkReadAsync(c));
        Add("removeFromList", () => List.RemoveAsync(c));
        flyout.Items.Add(new MenuFlyoutSeparator());
        Add("deleteConvAndMsgs", async () =>
        {
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Localization.Localize("deleteConvTitle"),
                Content = Localization.FormatText("deleteConvBody", c.ShowName),
                PrimaryButtonText = Localization.Localize("delete"),
                CloseButtonText = Localization.Localize("cancel"),
                DefaultButton = ContentDialogButton.Close,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            // If the conversation being deleted is the open one, the chat is closed first so the
            // frame does not keep showing a removed conversation.
            if ((ChatFrame.Content as ChatPage)?.ViewModel?.ConversationId == c.ConversationId) CloseCurrentChat();
            await List.DeleteAsync(c);
        });
        flyout.ShowAt((FrameworkElement)e.OriginalSource, e.GetPosition((UIElement)e.OriginalSource));
    }

    /// <summary>Opens a chat beside the list (one-to-one by peerId, or a group by groupId).</summary>
    public void OpenChat(string peerId, string showName, string groupId, string conversationId, string faceUrl, string draftText = "")
    {
        // Without a stored session no chat can open, and the call does nothing.
        if (SessionStore.Load() is not { } me) return;
        // Selecting Chats first makes the chats pane visible even when OpenChat is called from
        // another tab.
        Nav.SelectedItem = ChatsItem;
        ChatFrame.Navigate(typeof(ChatPage), new ChatNavArgs(peerId, showName, me, groupId, conversationId, faceUrl, draftText));
        // The back stack is cleared so the frame holds only the current chat and back never
        // returns to an earlier chat.
        ChatFrame.BackStack.Clear();
        EmptyHint.Visibility = Visibility.Collapsed;
        ApplyLayout();
    }

    /// <summary>Closes the open chat; a blank page replaces it so the chat page gets its OnNavigatedFrom.</summary>
    public void CloseCurrentChat()
    {
        // With no chat open, nothing changes, so the empty hint and the layout stay as they are.
        if (ChatFrame.Content is not ChatPage) return;
        ChatFrame.Navigate(typeof(Page));
        ChatFrame.BackStack.Clear();
        EmptyHint.Visibility = Visibility.Visible;
        ApplyLayout();
    }

    private void OnChatsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only crossing the 720 threshold does anything: a width going from 800 to 750 stays wide
        // and returns here, while 750 to 700 turns narrow, shows the chat's back button and redoes
        // the layout.
        var narrow = e.NewSize.Width < NarrowWidth;
        if (narrow == IsNarrow) return;
        IsNarrow = narrow;
        (ChatFrame.Content as ChatPage)?.UpdateBackButton(narrow);
        ApplyLayout();
    }

    /// <summary>Wide: list and chat side by side. Narrow: the open chat, or else the list, fills the pane.</summary>
    private void ApplyLayout()
    {
        bool chatOpen = ChatFrame.Content is ChatPage;
        // Wide: the list is 320 px and the chat takes the rest. Narrow with a chat open: the list
        // is 0 and the chat fills. Narrow without a chat: the list fills and the chat column is 0.
        ListColumn.Width = !IsNarrow ? new GridLength(320) : chatOpen ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ChatColumn.Width = IsNarrow && !chatOpen ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ListPane.Visibility = UiHelper.Vis(!IsNarrow || !chatOpen);
        ChatPane.Visibility = UiHelper.Vis(!IsNarrow || chatOpen);
    }
}
