/*
 * Code-behind for the chat page. It builds the long-press message flyout (quick reactions plus an
 * action menu), adds press-scale effects and hides some input buttons when the page is narrow. It
 * also drives the message list's scrolling. After Loaded it finds the ListView's inner
 * ScrollViewer and watches view changes, which shows a jump-to-bottom button with a
 * pending-message count and pages in older history near the top, guarded by several flags. Other
 * handlers pass reactions, resends, link taps, stickers and slash-command picks to the
 * ChatViewModel, and several of them use ViewModel without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteZo.Data;
using RenteZo.Media;
using RenteZo.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace RenteZo.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Starts as null despite its non-nullable type; UpdateDraftPlaceholder and
        /// OnMsgViewChanged return early while it is null, but the other handlers do not check.
        /// </summary>
        public ChatViewModel ViewModel { get; private set; } = null!;
        /// <summary>
        /// The message the flyout acts on; reaction chips read it at click time and skip the
        /// reaction while it is null.
        /// </summary>
        private ChatMessage? _menuTarget;
        private ChatNavArgs? _args;
        private readonly CommandBarFlyout _msgFlyout;
        private AppBarButton? _menuEditItem;
        private AppBarButton? _menuRevokeItem;
        // 输入控件随窗口宽度收紧
        private bool _narrowInput;
        // 历史消息的上拉加载
        private ScrollViewer? _msgScroll;
        /// <summary>
        /// Stops overlapping LoadMore calls, because ViewChanged keeps firing while a load is being
        /// awaited.
        /// </summary>
        private bool _loadingMore;
        // 历史消息分页:首屏一批,上滑再加载更老的
        private bool _historyLoaded;
        /// <summary>
        /// Gate for paging in older history; OnJumpBottom clears it and
        /// EnableLoadOlderAfterSettleAsync turns it back on.
        /// </summary>
        private bool _allowLoadOlder;
        private int _allowOlderSeq;
        // 「回到底」+ 新消息计数
        private int _pendingNew;
        /// <summary>
        /// Mirrors whether JumpBottomHost is shown, so the fade animations run only on a change,
        /// not on every scroll event.
        /// </summary>
        private bool _jumpVisible;
        private readonly System.Collections.Generic.List<SlashCommandItem> _botCommands;
        private System.Collections.Generic.List<MentionItem>? _mentionMembers;
        private bool _amGroupOwner;
        private bool _amGroupAdmin;
        /// <summary>
        /// Page width in pixels below which the voice-message and AI-suggest buttons are hidden.
        /// </summary>
        private const double NarrowClientWidth = 520;

        private readonly VoiceRecorder _recorder = new();
        private string _voicePlayingId = "";
        private Windows.Media.Playback.MediaPlayer? _voicePlayer;
        // 消息上屏滑入:登记「该条刚到达」,容器上屏时播一次
        private readonly System.Collections.Generic.HashSet<ChatMessage> _enterAnim = new();
        private DispatcherQueueTimer? _presenceTimer;
        private int _settleSeq;
        private int _pinSeq;
        private double _pinLastExtent = -1;
        private bool _pinBottom;
        private bool _selMode;
        public ChatPage()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent, because the wallpaper, emoji grid and flyout all
            // need the named XAML elements to exist.
            ApplyWallpaper(ThemeService.IsDark);  // 首次按当前主题渲染
            EmojiGrid.ItemsSource = Emojis;
            _msgFlyout = BuildMsgFlyout();
            _botCommands = BuildBotCommands();

            // Strips trailing ellipsis or dot characters from the localized text, e.g. "typing..."
            // becomes "typing".
            TypingText.Text = Localization.Localize("typing").TrimEnd('…', '.');
            Effects.AttachPressScale(SendBtn, 0.92f);
            Effects.AttachPressScale(BtnVoiceCall, 0.92f);
            Effects.AttachPressScale(BtnVideoCall, 0.92f);
            Effects.AttachPressScale(BtnVoiceMsg, 0.92f);
            Effects.AttachPressScale(BtnAttach, 0.92f);
            Effects.AttachPressScale(BtnEmoji, 0.92f);
            Effects.AttachPressScale(BtnAiSuggest, 0.92f);
            Effects.AttachPressScale(JumpBottomBtn, 0.92f);

            // The inner ScrollViewer exists only after the ListView template is applied, so it is
            // looked up on Loaded rather than in the constructor.
            Loaded += (_, _) => { UpdateBackButton(ShellPage.Current?.IsNarrow ?? false); HookScrollViewer(); UpdateNarrowInput(); };
            SizeChanged += (_, _) => UpdateNarrowInput();
            MsgList.LayoutUpdated += OnMsgLayoutUpdated;
            // 用户一滚轮就放弃「自动贴底」(handledEventsToo:ListView 已消费了滚轮)
            MsgList.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, _) => CancelBottomPin()), true);
        }

        /// <summary>气泡长按/右键:表情反应条 + 操作菜单</summary>
        private CommandBarFlyout BuildMsgFlyout()
        {
            // AlwaysExpanded shows the secondary action list together with the reaction bar,
            // without an extra expand step.
            var flyout = new CommandBarFlyout { AlwaysExpanded = true };
            flyout.Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.RightEdgeAlignedTop;
            foreach (var reaction in QuickReactions)
            {
                var chip = new AppBarButton
                {
                    Icon = new FontIcon { Glyph = reaction, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 17 },
                    LabelPosition = CommandBarLabelPosition.Collapsed,
                    Width = 44,
                };
                // Each chip captures its own reaction; the command payload is the message id and
                // the reaction joined by "|".
                chip.Click += async (_, _) =>
                {
                    // The flyout is hidden before the await, so it closes at once even if the
                    // reaction call is slow.
                    flyout.Hide();
                    if (_menuTarget is not null)
                        await ViewModel.ReactCommand.ExecuteAsync(_menuTarget.ClientMsgId + "|" + reaction);
                };
                flyout.PrimaryCommands.Add(chip);
            }
            CreateFlyoutButton("menuReply", "\uE97A", OnMenuQuote);
            CreateFlyoutButton("menuCopy", "\uE8C8", OnMenuCopy);
            // Only the edit and revoke buttons are kept in fields; the other menu items are not
            // referenced after creation.
            _menuEditItem = CreateFlyoutButton("menuEdit", "\uE70F", OnMenuEdit);
            _menuRevokeItem = CreateFlyoutButton("menuRevoke", "\uE7A7", OnMenuRevoke);
            CreateFlyoutButton("menuDelete", "\uE74D", OnMenuDelete);
            CreateFlyoutButton("menuTranslate", "\uE775", OnMenuTranslate);
            CreateFlyoutButton("menuStar", "\uE734", OnMenuStar);
            CreateFlyoutButton("menuForward", "\uE72D", OnMenuForward);
            CreateFlyoutButton("menuPin", "\uE718", OnMenuPin);
            CreateFlyoutButton("menuMultiSelect", "\uE762", OnMenuMultiSelect);
            CreateFlyoutButton("menuTranscribe", "\uE8D2", OnMenuTranscribe);
            // The separator sets the report item apart at the end of the menu.
            flyout.SecondaryCommands.Add(new AppBarSeparator());
            CreateFlyoutButton("menuReport", "\uE7C1", OnMenuReport);
            return flyout;

            // Local helper: it localizes the label, wires the click handler, appends the item to
            // the secondary commands and returns it.
            AppBarButton CreateFlyoutButton(string key, string glyph, RoutedEventHandler handler)
            {
                var item = new AppBarButton { Label = Localization.Localize(key), Icon = new FontIcon { Glyph = glyph } };
                item.Click += handler;
                flyout.SecondaryCommands.Add(item);
                return item;
            }
        }

        private async void OnReactionChipClick(object sender, RoutedEventArgs e)
        {
            // Uses the same "id|reaction" payload as the flyout chips; the emoji comes from the
            // chip's Tag, and a null or empty Tag is ignored.
            if (sender is not FrameworkElement fe || fe.DataContext is not ChatMessage msg) return;
            var emoji = fe.Tag?.ToString();
            if (string.IsNullOrEmpty(emoji)) return;
            await ViewModel.ReactCommand.ExecuteAsync(msg.ClientMsgId + "|" + emoji);
        }

        /// <summary>窄屏收紧输入区</summary>
        private void UpdateNarrowInput()
        {
            // ActualWidth is 0 before layout, which is treated as wide, not narrow.
            var narrow = ActualWidth > 0 && ActualWidth < NarrowClientWidth;
            if (narrow != _narrowInput)
            {
                _narrowInput = narrow;
                BtnVoiceMsg.Visibility = UiHelper.VisNot(narrow);
                BtnAiSuggest.Visibility = UiHelper.VisNot(narrow);
            }
            // Called even when the width state did not change, because the placeholder also
            // depends on SecretMode.
            UpdateDraftPlaceholder();
        }

        private void UpdateDraftPlaceholder()
        {
            if (ViewModel is null) return;
            // The short secret-mode placeholder is used in narrow mode so it fits the smaller box.
            DraftBox.PlaceholderText = ViewModel.SecretMode
                ? Localization.Localize(_narrowInput ? "draftSecretPlaceholderShort" : "draftSecretPlaceholder")
                : Localization.Localize("draftPlaceholder");
        }

        private void HookScrollViewer()
        {
            // Subscribes only once even if Loaded fires again; if no ScrollViewer was found, the
            // next Loaded tries again.
            if (_msgScroll is not null) return;
            _msgScroll = FindScrollViewer(MsgList);
            if (_msgScroll is not null) _msgScroll.ViewChanged += OnMsgViewChanged;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer in child
        /// order, or null if there is none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var deeper = FindScrollViewer(child);
                if (deeper is not null) return deeper;
            }
            return null;
        }

        private async void OnMsgViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
        {
            if (_msgScroll is null || ViewModel is null) return;

            // 滚上 600px 才显示「回到底」
            var away = _msgScroll.ScrollableHeight - _msgScroll.VerticalOffset > 600;
            if (away != _jumpVisible)
            {
                _jumpVisible = away;
                // 淡入淡出
                if (away) Effects.FadeInShow(JumpBottomHost, 150);
                else Effects.FadeOutCollapse(JumpBottomHost, 130);
            }
            // Coming back near the bottom clears the new-message count and hides the badge.
            if (!away && _pendingNew != 0) { _pendingNew = 0; UpdateJumpBadge(); }

            // 上滑加载更老历史:落定后 offset 贴近顶部就拉一批
            if (_allowLoadOlder && !_loadingMore && !e.IsIntermediate
                && _msgScroll.VerticalOffset < 40 && _msgScroll.ScrollableHeight > 0)
            {
                _loadingMore = true;
                try { await ViewModel.LoadMoreCommand.ExecuteAsync(null); }
                finally { _loadingMore = false; }
            }
        }

        private void UpdateJumpBadge()
        {
            JumpBadge.Visibility = UiHelper.Vis(_pendingNew > 0);
            // The badge is hidden at 0 and capped in text, e.g. 150 shows as "99+".
            JumpBadgeText.Text = _pendingNew > 99 ? "99+" : _pendingNew.ToString();
        }

        private void OnJumpBottom(object sender, RoutedEventArgs e)
        {
            // Turned off first so landing at the bottom can't trigger an older-history load; it is
            // turned back on after the list settles.
            _allowLoadOlder = false;   // 回底不触发上滑载旧
            ScrollToBottom(animated: false);
            _ = EnableLoadOlderAfterSettleAsync();
        }

        /// <summary>消息容器上屏:刚到达的消息播一次滑入</summary>
        private void OnMsgContainerChanging(Microsoft.UI.Xaml.Controls.ListViewBase sender,
            Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            // Recycled containers are skipped, and Remove returns true only the first time, so
            // each registered message animates once even if its container is realized again.
            if (args.InRecycleQueue || args.Item is not ChatMessage msg) return;
            if (_enterAnim.Remove(msg))
                Effects.SlideFadeIn(args.ItemContainer, 18, 240);
        }

        /// <summary>图片打开后淡入:收到图平滑上屏而非闪一下</summary>
        private void OnInlineImageOpened(object sender, RoutedEventArgs e)
        {
            if (sender is UIElement img) Effects.SlideFadeIn(img, 0, 260);
        }

        /// <summary>发送失败气泡的点按:先删掉失败副本再重发</summary>
        private async void OnResendClick(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not RetryPayload p) return;
            // A copy with a server id is revoked; a purely local bubble is just removed from the
            // list. ConfigureAwait(true) keeps the following collection and send calls on the UI
            // thread.
            if (p.MsgId is not null) await ViewModel.RevokeAsync(p.MsgId).ConfigureAwait(true);
            else ViewModel.Messages.Remove(p.Bubble);
            switch (p.Kind)
            {
                // Media resends start without being awaited and need TempFile; when it is null,
                // nothing is resent.
                case RetryPayload.KindImage: if (p.TempFile is not null) _ = ViewModel.SendImageAsync(p.TempFile); break;
                case RetryPayload.KindVoice: if (p.TempFile is not null) _ = ViewModel.SendVoiceAsync(p.TempFile, (int)p.Duration); break;
                case RetryPayload.KindFile: if (p.TempFile is not null) _ = ViewModel.SendFileAsync(p.TempFile); break;
                // Video and custom messages are resent from the bubble itself rather than from a
                // temp file.
                case RetryPayload.KindVideo or RetryPayload.KindCustom: _ = ViewModel.ResendAsync(p.Bubble); break;
                // Any other kind is treated as text and goes back through SendCommand.
                default: if (p.Text is not null) ViewModel.SendCommand.Execute(p.Text); break;
            }
        }

        /// <summary>链接卡:点击交系统浏览器</summary>
        private void OnLinkTapped(object sender, TappedRoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ChatMessage msg) return;
            // Only well-formed absolute URIs are launched; a null or relative LinkUrl does
            // nothing.
            if (Uri.TryCreate(msg.LinkUrl, UriKind.Absolute, out var u))
                _ = Windows.System.Launcher.LaunchUriAsync(u);
        }

        /// <summary>表情图点击:先过授权检查,缓存为空则提示,否则弹出表情面板</summary>
        private async void OnOpenSticker(object sender, RoutedEventArgs e)
        {
            // Order matters: permission check first, then the cache load, and only a non-empty
            // cache opens the panel.
            if (!await StickerPanelControl.AllowedAsync(ViewModel)) return;
            await StickerPanelControl.EnsureCacheAsync();
            if (StickerPanelControl.Cached.Count == 0)
            {
                ViewModel.Toast = RenteZo.Data.Localization.Localize("stickerCacheEmpty");
                return;
            }

            var flyout = new Microsoft.UI.Xaml.Controls.Flyout
            {
                Content = new StickerPanelControl(),
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.TopEdgeAlignedRight,
            };
            flyout.ShowAt(BtnEmoji);
        }

        /// <summary>/ 触发机器人命令菜单</summary>
        private static System.Collections.Generic.List<SlashCommandItem> BuildBotCommands() =>
        [
            new("/ai ", Localization.Localize("botAi")),
            new("/翻译 ", Localization.Localize("botTranslate")),
            new("/文案 ", Localization.Localize("botCopy")),
            new("/总结 ", Localization.Localize("botSummarize")),
            new("/润色 ", Localization.Localize("botPolish")),
            new("/任务 ", Localization.Localize("botTask")),
            new("/任务列表", Localization.Localize("botTaskList")),
            new("/完成 ", Localization.Localize("botDone")),
            new("/催 ", Localization.Localize("botUrge")),
            new("/转派 ", Localization.Localize("botReassign")),
            new("/取消任务 ", Localization.Localize("botCancelTask")),
            new("/提醒 ", Localization.Localize("botRemind")),
            new("/提醒列表", Localization.Localize("botRemindList")),
            new("/取消提醒 ", Localization.Localize("botCancelRemind")),
            new("/帮助", Localization.Localize("botHelp")),
        ];

        private void UpdateSlashMenu()
        {
            var text = DraftBox.Text ?? "";
            // Any draft not starting with "/" closes the menu.
            if (!text.StartsWith('/')) { SlashPop.Visibility = Visibility.Collapsed; return; }
            // "/" 时只显示命令清单;打了 " xxx" 参数、或没有匹配则收起(避免误弹窗遮挡发送)
            var hits = _botCommands.Where(c => c.Cmd.StartsWith(text, StringComparison.OrdinalIgnoreCase) || text == "/").ToList();
            SlashList.ItemsSource = hits;
            SlashPop.Visibility = UiHelper.Vis(hits.Count > 0);
        }

        private void OnSlashPick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not SlashCommandItem cmd) return;
            // Replaces the whole draft with the command text, including its trailing space when it
            // has one.
            ViewModel.DraftText = cmd.Cmd;
            SlashPop.Visibility = Visibility.Collapsed;
            DraftBox.Focus(FocusState.Programmatic);
            // Moves the caret to the end so the user types the argument right after the command.
            DraftBox.SelectionStart = DraftBox.Text.Length;
        }
    }
}
