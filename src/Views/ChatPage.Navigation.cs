/*
 * Handles the chat page's lifecycle and interaction: it builds a ChatViewModel from the navigation
 * parameter, wires and unwires its events, and fills the header with presence or group details.
 * Group details include member count, the user's owner or admin role, and channel read-only mode.
 * It drives the composer (mention popup, emoji insertion, Enter to send, Up to edit, Escape
 * cascade) and starts or redials calls. Most of the code keeps the message list pinned to the
 * bottom while the virtualized list keeps sizing. Sequence counters (_pinSeq, _settleSeq,
 * _allowOlderSeq) let a newer run make an older async loop exit. _historyLoaded and
 * _allowLoadOlder gate animations, auto-scroll and loading of older history.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RenteZo.Call;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using Windows.UI.Core;

namespace RenteZo.Views
{
    public sealed partial class ChatPage : Page
    {
        // rentezo-mention <name chars>
        private async void OnDraftTextChanged(object sender, TextChangedEventArgs e)
        {
            // The slash menu is updated on every edit before the group check, so it also works in
            // direct chats.
            UpdateSlashMenu();
            // Mentions only exist in group chats, so a direct chat, or a page with no ViewModel
            // yet, just hides the popup.
            if (ViewModel is not { IsGroup: true })
            {
                MentionPop.Visibility = Visibility.Collapsed;
                return;
            }
            // MentionRe's first capture group is taken as the search query. No match, including on
            // a null draft (treated as empty), hides the popup.
            var m = MentionRe.Match(DraftBox.Text ?? "");
            if (!m.Success)
            {
                MentionPop.Visibility = Visibility.Collapsed;
                return;
            }
            var q = m.Groups[1].Value;
            // The member list is fetched once per navigation and then cached; OnNavigatedTo resets
            // it to null. It asks for up to 200 members from offset 0, leaves out the current
            // user, and uses the userID as the name when the nickname is empty.
            if (_mentionMembers == null)
            {
                try
                {
                    var arr = await IMService.Shared.GetGroupMemberListAsync(ViewModel.GroupId, 0, 200);
                    _mentionMembers = arr.OfType<System.Text.Json.Nodes.JsonObject>()
                        .Where(o => (string?)o["userID"] != _args?.Me.UserId)
                        .Select(o => new MentionItem(
                            (string?)o["userID"] ?? "",
                            !string.IsNullOrEmpty((string?)o["nickname"])
                                ? (string)o["nickname"]!
                                : ((string?)o["userID"] ?? ""),
                            (string?)o["faceURL"] ?? ""))
                        .ToList();
                }
                catch
                {
                    // A failed fetch caches an empty list, so later keystrokes don't refetch and
                    // the popup stays hidden.
                    _mentionMembers = new();
                }
            }
            // Case-insensitive substring match on the display name, capped at 8 entries. An empty
            // query matches every cached member, so the first eight are shown.
            var cand = _mentionMembers
                .Where(x => x.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase))
                .Take(8).ToList();
            MentionList.ItemsSource = cand;
            MentionPop.Visibility = UiHelper.Vis(cand.Count > 0);
        }

        private void OnMentionPick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not MentionItem it) return;
            // Regex.Replace rewrites every MentionRe match in the draft to "@Name " with a
            // trailing space, so the user can keep typing after the mention.
            ViewModel.DraftText = MentionRe.Replace(ViewModel.DraftText ?? "", "@" + it.Name + " ");
            MentionPop.Visibility = Visibility.Collapsed;
            DraftBox.Focus(FocusState.Programmatic);
            // The caret goes to the end of the rewritten text after focus is restored.
            DraftBox.SelectionStart = DraftBox.Text.Length;
        }

        // rentezo-key <escape cascade>
        private void OnPageKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Each Escape press closes only the most transient open thing, in this order: slash
            // menu, mention popup, selection mode, edit, quote. When none is open, focus moves to
            // the message list. Every Escape is marked handled.
            if (e.Key != VirtualKey.Escape || ViewModel is null) return;
            if (SlashPop.Visibility == Visibility.Visible) { SlashPop.Visibility = Visibility.Collapsed; e.Handled = true; return; }
            if (MentionPop.Visibility == Visibility.Visible) { MentionPop.Visibility = Visibility.Collapsed; e.Handled = true; return; }
            if (_selMode) { ExitSelectMode(); e.Handled = true; return; }
            if (ViewModel.IsEditing) { ViewModel.CancelEdit(); e.Handled = true; return; }
            if (ViewModel.HasQuote) { ViewModel.CancelQuote(); e.Handled = true; return; }
            MsgList.Focus(FocusState.Programmatic);
            e.Handled = true;
        }

        // rentezo-back <header back button>
        public void UpdateBackButton(bool narrow)
        {
            // The back button is shown only in the narrow layout.
            BackBtn.Visibility = UiHelper.Vis(narrow);
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            // Closing goes through the shell page; nothing happens when no shell is current.
            ShellPage.Current?.CloseCurrentChat();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Clearing the cache stops one group's members from being offered in the next chat
            // opened on this page.
            _mentionMembers = null;
            // Subscribed here and removed in OnNavigatedFrom, so each visit adds exactly one
            // handler.
            ThemeService.Changed += OnThemeChanged;
            if (e.Parameter is ChatNavArgs a)
            {
                _args = a;
                TitleText.Text = a.ShowName;
                PeerAvatar.DisplayName = a.ShowName;
                PeerAvatar.ProfilePicture = UiHelper.Img(a.FaceUrl);
                // An empty conversation id is passed to the ViewModel as null.
                ViewModel = new ChatViewModel(a.PeerId, a.Me, a.GroupId,
                    string.IsNullOrEmpty(a.ConversationId) ? null : a.ConversationId);
                if (!string.IsNullOrEmpty(a.DraftText)) ViewModel.DraftText = a.DraftText;
                // The ViewModel must exist before its events are hooked. Bindings.Update then
                // refreshes compiled bindings to point at the new instance.
                HookViewModel();
                Bindings.Update();
                // Loading older history stays off during the first load. _historyLoaded is only
                // set after it, so the initial inserts get no enter animation and an unanimated
                // scroll. StartBottomPin turns loading of older history back on when the pin
                // releases.
                _allowLoadOlder = false;
                await ViewModel.LoadHistoryCommand.ExecuteAsync(null);
                _historyLoaded = true;
                StartBottomPin();
            }
            else if (e.Parameter is ITuple t && t.Length == 3 && t[0] is string peer && t[1] is string peerName && t[2] is Credentials cred)
            {
                // The tuple form carries only peer id, name and credentials, so the remaining
                // ChatNavArgs values are empty strings and there is no group, draft or avatar
                // image.
                _args = new ChatNavArgs(peer, peerName, cred, "", "", "", "");
                TitleText.Text = peerName;
                PeerAvatar.DisplayName = peerName;
                ViewModel = new ChatViewModel(peer, cred, null, null);
                HookViewModel();
                Bindings.Update();
                _allowLoadOlder = false;
                await ViewModel.LoadHistoryCommand.ExecuteAsync(null);
                _historyLoaded = true;
                StartBottomPin();
            }
        }

        // rentezo-nav-idle <enable load-older after a short delay>
        private async System.Threading.Tasks.Task EnableLoadOlderAfterSettleAsync()
        {
            // Each call takes a new sequence number. After the 900 ms wait only the latest call
            // still matches and enables loading of older history; earlier overlapping calls do
            // nothing.
            int seq = ++_allowOlderSeq;
            await System.Threading.Tasks.Task.Delay(900);
            if (seq == _allowOlderSeq) _allowLoadOlder = true;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Page-level services are stopped first. Then the draft is saved and the ViewModel's
            // handlers are removed before Dispose, so a disposed ViewModel can no longer call back
            // into this page.
            ThemeService.Changed -= OnThemeChanged;
            StopPresenceTimer();
            StopVoicePlayback();
            _recorder.CancelAsync();
            if (ViewModel is not null)
            {
                ViewModel.SaveDraft();
                ViewModel.Messages.CollectionChanged -= OnMessagesChanged;
                ViewModel.PropertyChanged -= OnVmPropertyChanged;
                ViewModel.EffectRequested -= OnEffectRequested;
                ViewModel.Dispose();
            }
        }

        private void OnEffectRequested(string effect) { EffectOverlay.Play(FxCanvas, effect); }

        // rentezo-theme-wall <swap the wall image>
        private void ApplyWallpaper(bool dark)
        {
            try
            {
                // Picks the wallpaper by theme from the Assets/chat folder under the app's base
                // directory. Any failure leaves the current brush image in place.
                var file = Path.Combine(AppContext.BaseDirectory, "Assets", "chat",
                    dark ? "chat-wallpaper-dark.png" : "chat-wallpaper-light.png");
                ChatWallBrush.ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(file));
            }
            catch { }
        }

        // rentezo-theme-bubbles <repaint rendered bubbles after theme change>
        private async void OnThemeChanged(bool dark)
        {
            ApplyWallpaper(dark);
            if (_msgScroll is null || ViewModel is null) return;
            // "At bottom" means within 80 px of the end. For example, ScrollableHeight 5000 with
            // offset 4950 leaves a gap of 50, so after repainting the view returns to the bottom
            // rather than to offset 4950.
            bool wasAtBottom = (_msgScroll.ScrollableHeight - _msgScroll.VerticalOffset) < 80;
            double offset = _msgScroll.VerticalOffset;
            // small delay lets ThemeResources re-resolve before re-layout
            for (int pass = 0; pass < 2; pass++)
            {
                // Two passes, 90 ms and then 260 ms later, each re-lay out the list and restore
                // the bottom or the saved offset without animation. The loop stops if the scroll
                // viewer has gone away.
                await System.Threading.Tasks.Task.Delay(pass == 0 ? 90 : 260);
                if (_msgScroll is null) return;
                MsgList.UpdateLayout();
                if (wasAtBottom)
                    _msgScroll.ChangeView(null, _msgScroll.ExtentHeight, null, true);
                else
                    _msgScroll.ChangeView(null, offset, null, true);
            }
        }

        private void HookViewModel()
        {
            // These three subscriptions are removed again in OnNavigatedFrom.
            ViewModel.Messages.CollectionChanged += OnMessagesChanged;
            ViewModel.PropertyChanged += OnVmPropertyChanged;
            ViewModel.EffectRequested += OnEffectRequested;
            UpdateBlockLabel();
            UpdateDraftPlaceholder();
            // Direct chats show the secret toggle, safety and block items; groups show the group
            // items instead. Settings, publish and dismiss stay hidden until LoadGroupHeaderAsync
            // learns the user's role.
            bool group = ViewModel.IsGroup;
            SecretToggle.Visibility = UiHelper.VisNot(group);
            SafetyMenuItem.Visibility = UiHelper.VisNot(group);
            BlockMenuItem.Visibility = UiHelper.VisNot(group);
            GroupMenuSep.Visibility = UiHelper.Vis(group);
            GroupMembersItem.Visibility = UiHelper.Vis(group);
            GroupRenameItem.Visibility = UiHelper.Vis(group);
            GroupNoticeItem.Visibility = UiHelper.Vis(group);
            GroupSettingsItem.Visibility = Visibility.Collapsed;
            GroupPublishItem.Visibility = Visibility.Collapsed;   // rentezo-feed-channel <shown by LoadGroupHeader for the owner>
            GroupQuitItem.Visibility = UiHelper.Vis(group);
            GroupDismissItem.Visibility = Visibility.Collapsed;   // shown once we know owner
            // Groups load header details once. Direct chats load presence now and then every 30 s.
            // The tasks are not awaited, and both loaders catch their own failures.
            if (group)
                _ = LoadGroupHeaderAsync();
            else
            {
                _ = LoadPeerPresenceAsync();
                StartPresenceTimer();
            }
        }

        // rentezo-presence <last seen line + 30s refresh>
        private void StartPresenceTimer()
        {
            // Stopping first means repeated starts still leave a single timer running.
            StopPresenceTimer();
            _presenceTimer = DispatcherQueue.CreateTimer();
            _presenceTimer.Interval = TimeSpan.FromSeconds(30);
            _presenceTimer.Tick += (_, _) => _ = LoadPeerPresenceAsync();
            _presenceTimer.Start();
        }

        private void StopPresenceTimer()
        {
            _presenceTimer?.Stop();
            _presenceTimer = null;
        }

        private async Task LoadPeerPresenceAsync()
        {
            var me = _args?.Me;
            // Skipped when there is no current user or peer id, and for the two bot ids.
            if (me is null || string.IsNullOrEmpty(ViewModel.PeerId)) return;
            if (ViewModel.PeerId is "bot_ai" or "bot_manager") return;
            try
            {
                // online status first, then the last-seen time
                var subs = await IMService.Shared.SubscribeUsersStatusAsync(new[] { ViewModel.PeerId });
                // Any status entry equal to 1 produces the localized "online" line, and the
                // last-seen lookup is skipped.
                string? line = subs.OfType<System.Text.Json.Nodes.JsonObject>()
                    .Any(s => (int?)s["status"] == 1) ? Localization.Localize("online") : null;
                if (line == null)
                {
                    // A peer missing from the map yields 0 through GetValueOrDefault. Zero or
                    // negative returns early and leaves the subtitle unchanged; otherwise the
                    // millisecond value is formatted by TimeSmart.
                    var map = await BridgeApi.PresenceGetAsync(me.ImToken, me.UserId, new List<string> { ViewModel.PeerId });
                    long ms = map.GetValueOrDefault(ViewModel.PeerId);
                    if (ms <= 0) return;
                    line = Localization.FormatText("lastSeenAt", UiHelper.TimeSmart(ms));
                }
                // The subtitle is changed through the page's dispatcher queue. Any exception in
                // the lookup leaves the subtitle as it was.
                DispatcherQueue.TryEnqueue(() =>
                {
                    SubtitleText.Text = line;
                    SubtitleText.Visibility = Visibility.Visible;
                });
            }
            catch { /* offline / not implemented — hide */ }
        }

        private async Task LoadGroupHeaderAsync()
        {
            try
            {
                // Only the first returned group is used, and a missing or non-object result ends
                // the method.
                var nodes = await IMService.Shared.GetGroupsInfoAsync(new[] { ViewModel.GroupId });
                if (nodes.FirstOrDefault() is not System.Text.Json.Nodes.JsonObject o) return;
                // A missing member count becomes 0, which later keeps the count line hidden.
                int memberCount = (int?)o["memberCount"] ?? 0;
                string owner = (string?)o["ownerUserID"] ?? "";
                // The user is the owner when ownerUserID equals their user id. Owners skip the
                // member-list check below.
                _amGroupOwner = owner == _args?.Me.UserId;
                // rentezo-group-admin <owner or role≥60 manages the group>
                if (!_amGroupOwner)
                {
                    try
                    {
                        var arr = await IMService.Shared.GetGroupMemberListAsync(ViewModel.GroupId, 0, 200);
                        // The user is an admin when their own entry has roleLevel 60 or more. A
                        // missing roleLevel counts as 20, below the threshold. Only the first 200
                        // members are searched, and a failed fetch means not an admin.
                        _amGroupAdmin = arr.OfType<System.Text.Json.Nodes.JsonObject>()
                            .Any(m => (string?)m["userID"] == _args?.Me.UserId
                                && ((int?)m["roleLevel"]).GetValueOrDefault(20) >= 60);  // GroupRoleAdmin
                    }
                    catch { _amGroupAdmin = false; }
                }
                // rentezo-channel <info ex flags a channel: feed + read-only subscribers>
                string ex = (string?)o["ex"] ?? "";
                // A group is a channel when its "ex" field equals one of the two marker strings.
                bool isChannel = ex is "rentezo:channel" or "klyro:channel";
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Example: an admin in a channel gets settings and invite link, but no bots
                    // item (channel), no publish or dismiss (not the owner), and no read-only bar.
                    // A plain member of the same channel gets the read-only bar instead of the
                    // input bar.
                    if (memberCount > 0)
                    {
                        SubtitleText.Text = Localization.FormatText(isChannel ? "channelMembersCount" : "membersCount", memberCount);
                        SubtitleText.Visibility = Visibility.Visible;
                    }
                    GroupDismissItem.Visibility = UiHelper.Vis(_amGroupOwner);
                    GroupQuitItem.Visibility = UiHelper.VisNot(_amGroupOwner);
                    // The ViewModel's admin flag is set here, on the UI queue, together with the
                    // menu items that depend on it.
                    ViewModel.AmGroupAdmin = _amGroupOwner || _amGroupAdmin;
                    GroupSettingsItem.Visibility = UiHelper.Vis(_amGroupOwner || _amGroupAdmin);
                    GroupInviteLinkItem.Visibility = UiHelper.Vis(_amGroupOwner || _amGroupAdmin);
                    GroupBotsItem.Visibility = UiHelper.Vis(!isChannel && (_amGroupOwner || _amGroupAdmin));
                    GroupPublishItem.Visibility = UiHelper.Vis(_amGroupOwner);
                    bool readOnly = isChannel && !_amGroupOwner && !_amGroupAdmin;
                    InputBar.Visibility = UiHelper.VisNot(readOnly);
                    ChannelReadonlyBar.Visibility = UiHelper.Vis(readOnly);
                });
            }
            catch { }
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only three properties are handled: the block label, the draft placeholder, and
            // starting or stopping the typing animation.
            if (e.PropertyName == nameof(ChatViewModel.PeerBlocked))
                UpdateBlockLabel();
            if (e.PropertyName == nameof(ChatViewModel.SecretMode))
                UpdateDraftPlaceholder();
            if (e.PropertyName == nameof(ChatViewModel.PeerTyping))
            {
                if (ViewModel.PeerTyping) TypingAnim.Begin();
                else TypingAnim.Stop();
            }
        }

        private void UpdateBlockLabel()
        {
            // The menu offers the opposite of the current block state.
            BlockMenuItem.Text = Localization.Localize(ViewModel.PeerBlocked ? "unblock" : "block");
        }

        private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add actions are handled. Items added during selection mode are marked as
            // selecting so they join the selection UI.
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            if (_selMode) foreach (var sm in e.NewItems!.OfType<ChatMessage>()) sm.Selecting = true;
            // Day labels are recomputed on every add, history included. The check below counts an
            // add as live only if it ends the list. With 50 messages after adding 2 at index 48,
            // 48 is not below 48, so it is live; 20 added at index 0 return here.
            ViewModel.RecomputeDayLabels();
            // history inserts at the top; only follow live appends
            if (e.NewStartingIndex < ViewModel.Messages.Count - e.NewItems!.Count) return;
            // On live sends we're at the bottom and auto-scroll; noise (typing
            // inserts, incoming/partner messages) must not yank the user when
            // they've scrolled up to read history — show the jump badge instead.
            var added = e.NewItems!.OfType<ChatMessage>().ToList();
            // Enter animations apply only once the first history load has finished.
            if (_historyLoaded) foreach (var m in added) _enterAnim.Add(m);
            // With no scroll viewer the distance counts as 0, so the list scrolls.
            double fromBottom = _msgScroll is null
                ? 0 : _msgScroll.ScrollableHeight - _msgScroll.VerticalOffset;
            // It scrolls when the first load isn't finished, when any added message is the user's
            // own, or when the view is within 600 px of the bottom. Otherwise, for example a
            // partner message while 2000 px up, the unread count grows and the jump badge updates.
            if (!_historyLoaded || added.Any(m => m.IsMine) || fromBottom < 600)
                ScrollToBottom(animated: _historyLoaded);
            else
            {
                _pendingNew += added.Count;
                UpdateJumpBadge();
            }
        }

        // rentezo-scroll-bottom <land on the true bottom after bubbles size>
        private void ScrollToBottom(bool animated = true)
        {
            // The count is checked again inside the queued callback because the list may be empty
            // by the time it runs. Scrolling clears the pending-new count.
            if (ViewModel.Messages.Count == 0) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (ViewModel.Messages.Count == 0) return;
                _pendingNew = 0;
                UpdateJumpBadge();
                if (_msgScroll is null) HookScrollViewer();
                if (_msgScroll is not null)
                {
                    MsgList.UpdateLayout();
                    // The last argument disables animation, so animated is inverted. Taking a new
                    // settle number makes any older SettleBottomAsync loop stop.
                    _msgScroll.ChangeView(null, _msgScroll.ExtentHeight, null, !animated);
                    int seq = ++_settleSeq;
                    _ = SettleBottomAsync(seq);
                }
                else
                {
                    // scroll viewer not ready yet — direct item scroll still
                    // beats the raw ChangeView(huge) clamp-to-invalid-offset bug.
                    MsgList.ScrollIntoView(ViewModel.Messages[^1]);
                }
            });
        }

        // rentezo-bottom-pin <hold until the virtualized list's extent stops changing>
        private void StartBottomPin()
        {
            // Pinning turns off loading of older history and takes a new pin number. It sets the
            // last extent to -1 so the next layout pass always re-snaps, and clears the jump
            // badge.
            _allowLoadOlder = false;
            int seq = ++_pinSeq;
            _pinBottom = true;
            _pinLastExtent = -1;
            _pendingNew = 0;
            UpdateJumpBadge();
            SnapToBottomNow();
            _ = ReleaseBottomPinAsync(seq);
        }

        private void CancelBottomPin()
        {
            // Does nothing when not pinned. Incrementing _pinSeq makes ReleaseBottomPinAsync
            // return at its next check without touching the flags.
            if (!_pinBottom) return;
            ++_pinSeq;                     // stale pin loop exits; no load-older race
            _pinBottom = false;
            _allowLoadOlder = true;
        }

        private void SnapToBottomNow()
        {
            if (_msgScroll is null) HookScrollViewer();
            if (_msgScroll is null || ViewModel is null || ViewModel.Messages.Count == 0) return;
            MsgList.UpdateLayout();
            // The extent is recorded before jumping, so OnMsgLayoutUpdated and the release loop
            // can tell whether it changed since.
            _pinLastExtent = _msgScroll.ExtentHeight;
            _msgScroll.ChangeView(null, _msgScroll.ExtentHeight, null, true);
        }

        private void OnMsgLayoutUpdated(object sender, object e)
        {
            // While pinned, every layout pass re-snaps if the extent moved by more than 0.5 px or
            // the view sits more than 1 px above the bottom.
            if (!_pinBottom) return;
            if (_msgScroll is null) HookScrollViewer();
            if (_msgScroll is null) return;
            double ext = _msgScroll.ExtentHeight;
            double gap = _msgScroll.ScrollableHeight - _msgScroll.VerticalOffset;
            if (Math.Abs(ext - _pinLastExtent) > 0.5 || gap > 1.0)
            {
                _pinLastExtent = ext;
                _msgScroll.ChangeView(null, ext, null, true);
            }
        }

        private async Task ReleaseBottomPinAsync(int seq)
        {
            // Polls every 150 ms, at most 40 times (about 6 s), and releases after 3 stable polls
            // in a row. Stable means at the bottom with an unchanged extent, e.g. about 450 ms
            // when the first polls are already stable. Any unstable poll re-snaps and resets the
            // count, and the pin also releases when the 40 polls run out.
            int stable = 0;
            for (int i = 0; i < 40 && stable < 3; i++)
            {
                await Task.Delay(150);
                if (seq != _pinSeq) return;   // superseded by a fresh pin
                if (_msgScroll is null)
                {
                    // viewport flushed mid-history-load: re-snap, never call
                    // it done while detached
                    SnapToBottomNow();
                    stable = 0;
                }
                else if ((_msgScroll.ScrollableHeight - _msgScroll.VerticalOffset) <= 1.0
                    && Math.Abs(_msgScroll.ExtentHeight - _pinLastExtent) <= 0.5)
                    stable++;
                else
                {
                    stable = 0;
                    SnapToBottomNow();
                }
            }
            // A superseded run leaves the flags to the newer pin or to CancelBottomPin.
            if (seq != _pinSeq) return;
            _pinBottom = false;
            _allowLoadOlder = true;
        }

        /// <summary>rentezo-scroll-settle: extent keeps growing after the first
        /// snap (avatars, media, translations) — re-pin a few times over ~1.2s.</summary>
        private async Task SettleBottomAsync(int seq)
        {
            // Waits 80, 200, 400, 700 and 1100 ms in turn, re-snapping only when more than 1 px
            // above the bottom. It stops as soon as a newer settle starts or the scroll viewer is
            // gone.
            foreach (var delay in new[] { 80, 200, 400, 700, 1100 })
            {
                await Task.Delay(delay);
                if (seq != _settleSeq || _msgScroll is null) return;
                if ((_msgScroll.ScrollableHeight - _msgScroll.VerticalOffset) > 1.0)
                {
                    MsgList.UpdateLayout();
                    _msgScroll.ChangeView(null, _msgScroll.ExtentHeight, null, true);
                }
            }
        }

        private async void OnHeaderInfoTapped(object sender, TappedRoutedEventArgs e)
        {
            if (ViewModel is null || _args is null) return;
            e.Handled = true;
            // Tapping a group header opens the member list; tapping a direct-chat header opens the
            // peer's profile with the title and face URL.
            if (ViewModel.IsGroup) { OnGroupMembers(sender, new RoutedEventArgs()); return; }
            await UserProfileDialog.ShowAsync(XamlRoot, ViewModel.PeerId, TitleText.Text, _args.FaceUrl);
        }

        private async void OnMsgAvatarTapped(object sender, TappedRoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ChatMessage m) return;
            // Own and system messages don't open a profile. The name falls back to the navigation
            // name only in direct chats, and groups pass no face URL.
            if (m.IsMine || m.IsSystem) return;
            e.Handled = true;   // don't fall through to the bubble's context flyout
            string? showName = m.SenderName.Length > 0 ? m.SenderName
                : (ViewModel.IsGroup ? null : _args?.ShowName);
            string faceUrl = ViewModel.IsGroup ? "" : (_args?.FaceUrl ?? "");
            await UserProfileDialog.ShowAsync(XamlRoot, m.SenderId, showName, faceUrl, ViewModel);
        }

        private async void OnVoiceCall(object sender, RoutedEventArgs e)
        {
            await StartCallAsync("voice");
        }

        private async void OnVideoCall(object sender, RoutedEventArgs e)
        {
            await StartCallAsync("video");
        }

        /// <summary>
        /// rentezo-chat-call-bubble: redial the call type shown on a call message.
        /// </summary>
        private async Task RedialAsync(ChatMessage m)
        {
            if (_args is null) return;
            // Only one call can run at a time; a second attempt shows a toast.
            if (CallService.Shared.InCall) { ViewModel.Toast = Localization.Localize("inCallAlready"); return; }
            // Any call type other than "video" is redialed as voice. Group calls take "audio",
            // while one-to-one calls take "voice".
            bool video = m.CallType == "video";
            if (ViewModel.IsGroup)
                await CallService.Shared.StartGroupCallAsync(ViewModel.GroupId, TitleText.Text,
                    video ? "video" : "audio");
            else
                await CallService.Shared.StartOutgoingAsync(_args.PeerId, _args.ShowName,
                    _args.FaceUrl, video ? "video" : "voice");
        }

        /// <summary>rentezo-chat-call: 1:1 starts an outgoing call;
        /// a group starts a group call instead.</summary>
        private async Task StartCallAsync(string type)
        {
            if (_args is null) return;
            if (CallService.Shared.InCall) { ViewModel.Toast = Localization.Localize("inCallAlready"); return; }
            // For groups "voice" maps to "audio" and any other type to "video"; one-to-one calls
            // pass the type through unchanged.
            if (ViewModel.IsGroup)
                await CallService.Shared.StartGroupCallAsync(ViewModel.GroupId, TitleText.Text,
                    type == "voice" ? "audio" : "video");
            else
                await CallService.Shared.StartOutgoingAsync(_args.PeerId, _args.ShowName,
                    _args.FaceUrl, type);
        }

        private void OnDraftKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Up in an empty composer, when not already editing, starts editing the last editable
            // own message and moves the caret to the end. If there is none, the key is left
            // unhandled.
            if (e.Key == VirtualKey.Up && string.IsNullOrWhiteSpace(DraftBox.Text) && !ViewModel.IsEditing)
            {
                var last = ViewModel.LastEditableMine();
                if (last is not null) { ViewModel.StartEdit(last); DraftBox.SelectionStart = DraftBox.Text.Length; e.Handled = true; }
                return;
            }
            if (e.Key != VirtualKey.Enter) return;
            // Shift+Enter falls through so the box inserts a newline.
            if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(CoreVirtualKeyStates.Down)) return; // Shift+Enter = newline
            // Plain Enter is always handled, so no newline is added even when sending can't run.
            // The box text is copied into DraftText first so the send uses exactly what is shown.
            e.Handled = true;
            if (sender is TextBox tb) ViewModel.DraftText = tb.Text;
            if (ViewModel.SendCommand.CanExecute(null))
                ViewModel.SendCommand.Execute(null);
        }

        // rentezo-typing <composer focus = active; keepalive lives in the VM>
        private void OnDraftFocus(object sender, RoutedEventArgs e) => ViewModel?.NotifyTyping(true);

        private void OnDraftBlur(object sender, RoutedEventArgs e) => ViewModel?.NotifyTyping(false);

        private void OnCancelQuoteEdit(object sender, RoutedEventArgs e)
        {
            ViewModel?.CancelQuoteOrEdit();
        }

        private void OnEmojiClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not string em) return;
            // The emoji goes in at the caret, clamped to the text length, and the caret moves past
            // it. With "hello", caret 2 and a two-char emoji, the caret ends at 4. The ViewModel
            // draft is then synced and focus returned.
            int i = DraftBox.SelectionStart;
            string t = DraftBox.Text ?? "";
            DraftBox.Text = t.Insert(Math.Min(i, t.Length), em);
            DraftBox.SelectionStart = i + em.Length;
            ViewModel.DraftText = DraftBox.Text;
            DraftBox.Focus(FocusState.Programmatic);
        }
    }
}
