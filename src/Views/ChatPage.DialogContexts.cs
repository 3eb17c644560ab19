/*
 * Holds small context objects that ChatPage's search, image, file, member and reaction dialogs use
 * as event-handler targets; each one captures the data a row or menu item needs plus a link back
 * to the page or dialog. Message search queries the IM service and builds a clickable result list,
 * and a clicked hit jumps to that message if it is already loaded. Image and file items hide their
 * dialog and open a throwaway ChatMessage built from the URL. Member actions wrap group calls,
 * then toast and reload the group header, or toast the exception message on failure.
 */
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page {
    // ---------- 搜索（搜索输入 + 类型 ComboBox）----------
    private sealed partial class MessageSearchDialog {
        internal async Task SearchAsync() {
            string kw = box.Text.Trim();
            // Math.Max maps a SelectedIndex of -1 (nothing selected) to the first type definition.
            var (_, typeKeys, hasLink) = typeDefs[Math.Max(0, typeCombo.SelectedIndex)];
            // Entries 1 to 4 act as pure type filters, so the service is asked with an empty
            // keyword and returns every message of those types.
            bool useLocal = typeCombo.SelectedIndex >= 1 && typeCombo.SelectedIndex <= 4;
            // An empty keyword is only worth searching when a type or link filter gives the query
            // meaning; the previous results stay on screen.
            if (kw.Length == 0 && !useLocal && !hasLink) return;
            // The keyword sent is empty only for type filters; otherwise kw is sent. For example,
            // entry 2 with "abc" sends "" and the link entry with "abc" sends "abc". At most 100
            // matches are requested.
            var arr = await IMService.Shared.SearchLocalMessagesAsync(
                Page.ViewModel.ConversationId,
                (useLocal || hasLink) ? (useLocal ? "" : kw) : kw,
                100, typeKeys);
            results.Children.Clear();
            // Each result's matched-content list is flattened into message objects and sorted
            // newest first; a missing sendTime counts as 0 and sorts last.
            var all = arr.OfType<JsonObject>()
                .SelectMany(o => RenteZo.Im.Protocol.MatchedContentInfoOf(o).OfType<JsonObject>())
                .OrderByDescending(o => (long?)o["sendTime"] ?? 0).ToList();
            // The link filter runs on the client: only messages whose text or quoted text contains
            // "http", in any case, are kept.
            if (hasLink) all = all.Where(o => {
                var text = ((string?)o["textElem"]?["content"]) ?? ((string?)o["quoteElem"]?["text"]) ?? "";
                return text.Contains("http", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (all.Count == 0) {
                results.Children.Add(new TextBlock { Text = Localization.Localize("noResults"), FontSize = 12, Opacity = 0.55 });
                return;
            }
            // Up to 100 messages can come back, but only the first 50 get a row.
            foreach (var o in all.Take(50)) {
                // Each row gets its own SearchHitContext so that its click handler knows which
                // message id to look for.
                var hit = new SearchHitContext { search = this };
                // The preview uses the text content, then the quoted text, then the protocol's
                // generic summary.
                string brief = (string?)o["textElem"]?["content"]
                             ?? (string?)o["quoteElem"]?["text"]
                             ?? Im.Protocol.BriefOf(o);
                string who = (string?)o["senderNickname"] ?? (string?)o["sendID"] ?? "";
                string when = UiHelper.TimeSmart((long?)o["sendTime"] ?? 0);
                var row = new StackPanel { Spacing = 1, Padding = new Thickness(4) };
                row.Children.Add(new TextBlock { Text = who + " · " + when, FontSize = 11, Opacity = 0.55 });
                row.Children.Add(new TextBlock { Text = brief, FontSize = 13, TextWrapping = TextWrapping.Wrap });
                hit.hitId = (string?)o["clientMsgID"] ?? "";
                var btn = new Button { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0), Padding = new Thickness(2) };
                btn.Click += hit.OnHitClick;
                results.Children.Add(btn);
            }
        }
    }

    private sealed class SearchHitContext {
        public string hitId = "";
        public MessageSearchDialog search = null!;

        /// <summary>
        /// The search dialog is hidden before the jump. Only messages already in ViewModel.Messages
        /// are searched, so an unloaded hit produces the msgNotLoaded toast instead.
        /// </summary>
        internal void OnHitClick(object sender, RoutedEventArgs args) {
            search.Dialog?.Hide();
            var m = search.Page.ViewModel.Messages.FirstOrDefault(MatchesHit);
            if (m != null) { _ = search.Page.JumpToMessageAsync(m); return; }
            search.Page.ViewModel.Toast = Localization.Localize("msgNotLoaded");
        }

        internal bool MatchesHit(ViewModels.ChatMessage x) => x.ClientMsgId == hitId;
    }

    /// <summary>
    /// Holds a start time for filtering messages; a message sent exactly at startMs passes.
    /// </summary>
    private sealed class SinceFilter {
        public long startMs;

        internal bool IsAfterStart(ViewModels.ChatMessage m) => m.SendTime >= startMs;
    }

    /// <summary>
    /// Pairs a dialog with its page, so that item handlers can hide the dialog and call page
    /// methods.
    /// </summary>
    private sealed class DialogContext {
        public ContentDialog dlg = null!;
        public ChatPage Owner = null!;
    }

    // ---------- 图片网格 ----------
    private sealed class ImagePreviewContext {
        public GridView grid = null!;
        public List<string> urls = null!;
        public DialogContext dialogContext = null!;

        internal async void OnImageItemClick(object sender, ItemClickEventArgs args) {
            // The clicked item's position is used as an index into urls, so grid items and urls
            // must be in the same order. A -1 or out-of-range index does nothing.
            int i = grid.Items.IndexOf(args.ClickedItem);
            // A fresh GUID and an image message built from the URL let OpenImageAsync work on
            // media that is not in the message list.
            if (i >= 0 && i < urls.Count) { dialogContext.dlg.Hide(); await dialogContext.Owner.OpenImageAsync(new ViewModels.ChatMessage { ClientMsgId = Guid.NewGuid().ToString(), SenderId = "", IsMine = false, SendTime = 0, Kind = "image", MediaUrl = urls[i] } ); }
        }
    }

    // ---------- 文件列表 ----------
    private sealed class FileItemContext {
        public string url = "";
        public string raw = "";
        public DialogContext Owner = null!;

        internal async void OnFileClick(object sender, RoutedEventArgs args) {
            // An empty url is ignored. The raw JSON is passed along so that the opener has the
            // original file payload.
            if (!string.IsNullOrEmpty(url)) await Owner.Owner.OpenFileAsync(new ViewModels.ChatMessage { ClientMsgId = Guid.NewGuid().ToString(), SenderId = "", IsMine = false, SendTime = 0, Kind = "file", MediaUrl = url, RawJson = raw } );
        }
    }

    // ---------- 群成员 ----------
    private sealed class MemberListContext {
        public ContentDialog dialog = null!;
        public ChatPage Page = null!;
        public HashSet<string> memberIds = null!;

        /// <summary>
        /// The menu item is wired to a new ActionContext, so the click runs the action and then
        /// shows done as a toast; menuContext is only used to reach its menu.
        /// </summary>
        internal void AddMenuItem(string text, Func<Task> action, string done, ref MemberMenuContext menuContext) {
            var actionContext = new ActionContext { Owner = this, action = action, done = done };
            var item = new MenuFlyoutItem { Text = text };
            item.Click += actionContext.OnActionClick;
            menuContext.menu.Items.Add(item);
        }

        /// <summary>
        /// Returns true for friends whose user id is not in memberIds.
        /// </summary>
        internal bool IsNotMember(ViewModels.FriendItem f) => !memberIds.Contains(f.UserId);
    }

    /// <summary>
    /// One instance per member row; it holds that member's id, nickname and face, and carries the
    /// row's actions.
    /// </summary>
    private sealed class GroupMemberItem {
        public string uid = "";
        public string nick = "";
        public string face = "";
        public MemberListContext Owner = null!;

        /// <summary>
        /// The tap is marked handled so that it does not bubble to parent elements. The member
        /// dialog is hidden first because WinUI allows only one ContentDialog open at a time.
        /// </summary>
        internal async void OnProfileTapped(object sender, TappedRoutedEventArgs te) {
            te.Handled = true;
            Owner.dialog.Hide();
            await UserProfileDialog.ShowAsync(Owner.Page.XamlRoot, uid, nick, face);
        }

        internal Task GrantAdminRoleAsync() => IMService.Shared.SetGroupMemberRoleAsync(Owner.Page.ViewModel.GroupId, uid, 60);

        internal Task GrantMemberRoleAsync() => IMService.Shared.SetGroupMemberRoleAsync(Owner.Page.ViewModel.GroupId, uid, 20);

        internal Task MuteForeverAsync() => IMService.Shared.MuteGroupMemberAsync(Owner.Page.ViewModel.GroupId, uid, int.MaxValue);

        internal Task MuteTenMinutesAsync() => IMService.Shared.MuteGroupMemberAsync(Owner.Page.ViewModel.GroupId, uid, 600);

        /// <summary>
        /// The member dialog closes before the confirmation opens. Close is the default button, so
        /// pressing Enter cancels. On success the header reload is not awaited.
        /// </summary>
        internal async void OnTransferOwnerClick(object sender, RoutedEventArgs args) {
            Owner.dialog.Hide();
            var confirm = new ContentDialog {
                XamlRoot = Owner.Page.XamlRoot,
                Title = Localization.FormatText("transferOwnerTitle", new object[] { nick }),
                Content = Localization.Localize("transferOwnerBody"),
                PrimaryButtonText = Localization.Localize("transfer"),
                CloseButtonText = Localization.Localize("cancel"),
                DefaultButton = ContentDialogButton.Close,
            };
            if (await confirm.ShowAsync() == ContentDialogResult.Primary) {
                try { await IMService.Shared.TransferGroupOwnerAsync(Owner.Page.ViewModel.GroupId, uid);
                      Owner.Page.ViewModel.Toast = Localization.Localize("transferred"); _ = Owner.Page.LoadGroupHeaderAsync(); }
                catch (Exception ex) { Owner.Page.ViewModel.Toast = ex.Message; }
            }
        }

        internal Task KickMemberAsync() => IMService.Shared.KickGroupMemberAsync(Owner.Page.ViewModel.GroupId, uid);
    }

    private sealed class ActionContext {
        public Func<Task> action = null!;
        public string done = "";
        public MemberListContext Owner = null!;

        /// <summary>
        /// Exceptions are caught here because this is an async void handler with no caller to
        /// receive them. The done toast and header reload happen only after the action completes.
        /// </summary>
        internal async void OnActionClick(object sender, RoutedEventArgs args) {
            try {
                await action();
                Owner.Page.ViewModel.Toast = done;
                _ = Owner.Page.LoadGroupHeaderAsync();
            } catch (Exception ex) { Owner.Page.ViewModel.Toast = ex.Message; }
        }
    }

    // ---------- 响应菜单（命令栏 Flyout）----------
    private sealed class FlyoutBuilder {
        public CommandBarFlyout flyout = null!;
        public ChatPage Page = null!;

        /// <summary>
        /// Each button hides the flyout before it runs its handler. Buttons are added to the
        /// secondary (overflow) commands and returned so the caller can adjust them.
        /// </summary>
        internal AppBarButton CreateFlyoutButton(string l10nKey, string glyph, RoutedEventHandler handler) {
            var b = new AppBarButton { Label = Localization.Localize(l10nKey), Icon = new FontIcon { Glyph = glyph } };
            b.Click += (s, e2) => { flyout.Hide(); handler(s, e2); };
            flyout.SecondaryCommands.Add(b);
            return b;
        }
    }

    private sealed class ReactionContext {
        public string reaction = "";
        public FlyoutBuilder Flyout = null!;

        /// <summary>
        /// The reaction goes to _menuTarget, the page's current menu target; nothing is sent when
        /// that is null.
        /// </summary>
        internal async void OnReactionClick(object sender, RoutedEventArgs args) {
            Flyout.flyout.Hide();
            if (Flyout.Page._menuTarget != null) await Flyout.Page.ViewModel.SendReactionAsync(Flyout.Page._menuTarget, reaction);
        }
    }

    private sealed partial class DialogOwnerContext {
        /// <summary>
        /// Pairs a dialog with its page, like DialogContext.
        /// </summary>
        public ContentDialog dialog = null!;
        public ChatPage Page = null!;
    }
}
