/*
 * Runs three group-administration actions from the chat page: viewing or editing the group notice,
 * listing and removing group bots, and creating or revoking an invite link. Each handler is async
 * void and opens a ContentDialog on the page's XamlRoot. It reads the group from
 * ViewModel.GroupId, and the bot and link handlers also use the token and user id from _args.Me.
 * The data comes from IMService.Shared or BridgeApi, and results or failures mostly go back
 * through ViewModel.Toast. The notice dialog opens before its data arrives, while the bot list is
 * fetched first and then rebuilt in place after each removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.Views
{
    /// <summary>
    /// Group administration: group notice, group bots and the share-invite link.
    /// </summary>
    public sealed partial class ChatPage
    {
        /// <summary>Group notice: read-only view for members; owner/admin can edit and publish it.</summary>
        private async void OnGroupNoticeAsync()
        {
            if (!ViewModel.IsGroup) return;
            // Members who are neither owner nor admin get a dialog they can only close.
            if (!(_amGroupOwner || _amGroupAdmin))
            {
                // Read-only view.
                var txt = new TextBlock { Text = Localization.Localize("loading"), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
                var ro = new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("groupNotice"), Content = txt, CloseButtonText = Localization.Localize("close") };
                // ShowAsync is started but not awaited, so the dialog shows "loading" while the
                // fetch runs. It is awaited at the end, so the method finishes only when the user
                // closes it.
                var roTask = ro.ShowAsync();
                string cur = "";
                try
                {
                    var info = await IMService.Shared.GetGroupsInfoAsync(new IdList<string>(ViewModel.GroupId));
                    // Takes the "notification" field of the first group object returned. A missing
                    // field or non-object entry gives "", and a failed fetch is swallowed, so both
                    // show the no-announcement text.
                    cur = (string?)(info.FirstOrDefault() as JsonObject)?["notification"] ?? "";
                }
                catch { }
                txt.Text = cur.Length > 0 ? cur : Localization.Localize("noAnnouncement");
                await roTask;
                return;
            }
            // The box starts disabled so nothing can be typed before the current notice loads. It
            // is then enabled whether or not that load succeeded.
            var box = new TextBox { PlaceholderText = Localization.Localize("announcementPlaceholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, Width = 380, IsEnabled = false };
            var editDlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Localization.Localize("groupNotice"),
                Content = box,
                PrimaryButtonText = Localization.Localize("publish"),
                CloseButtonText = Localization.Localize("cancel"),
                DefaultButton = ContentDialogButton.Primary,
            };
            var task = editDlg.ShowAsync();
            try
            {
                var info = await IMService.Shared.GetGroupsInfoAsync(new IdList<string>(ViewModel.GroupId));
                box.Text = (string?)(info.FirstOrDefault() as JsonObject)?["notification"] ?? "";
            }
            catch { /* keep empty and editable */ }
            box.IsEnabled = true;
            // Only the publish button goes on; cancel, or closing the dialog, leaves the notice
            // unchanged.
            if (await task != ContentDialogResult.Primary) return;
            try {
                // The text is trimmed, so a notice of only spaces or newlines is sent as an empty
                // string.
                await IMService.Shared.SetGroupAnnouncementAsync(ViewModel.GroupId, box.Text.Trim());
                ViewModel.Toast = Localization.Localize("announcementPublished");
            } catch (Exception ex) { ViewModel.Toast = Localization.FormatText("publishFailed", ex.Message); }
        }

        /// <summary>Group bot admin — lists the bots of this group.</summary>
        private async void OnGroupBotsAsync()
        {
            var me = _args?.Me;
            // Without a signed-in user or a group id, the handler returns with no message.
            if (me is null || string.IsNullOrEmpty(ViewModel.GroupId)) return;
            List<BridgeApi.GroupBot> bots;
            // If the list cannot be fetched, a toast is shown and no dialog opens.
            try { bots = await BridgeApi.GroupBotsAsync(me.ImToken, me.UserId, ViewModel.GroupId); }
            catch (Exception ex) { ViewModel.Toast = Localization.FormatText("getBotsFailed", ex.Message); return; }
            var panel = new StackPanel { Spacing = 8, Width = 360 };
            var dlg = new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("groupBotsTitle"), Content = panel, CloseButtonText = Localization.Localize("close") };
            // Render rebuilds the panel from the captured bots variable, so it picks up the list
            // that a removal assigns. Only bots with InGroup set are shown; with none, a single
            // "no bots" line appears.
            void Render()
            {
                panel.Children.Clear();
                if (!bots.Any(b => b.InGroup)) { panel.Children.Add(new TextBlock { Text = Localization.Localize("noGroupBots") }); return; }
                foreach (var b in bots.Where(b => b.InGroup))
                {
                    // The group bots are the app's own: "bot_ai" is the AI assistant, any other the group butler.
                    var kind = Localization.Localize("builtinBot");
                    // For example, BotID "bot_ai" is labelled as the AI assistant, and any other
                    // id, such as "bot_x", as the group butler.
                    var name = Localization.Localize(b.BotID == "bot_ai" ? "aiAssistant" : "groupButler");
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var ico = new FontIcon { Glyph = "\uE99A", FontSize = 22, Width = 26, Height = 26, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(ico, 0); row.Children.Add(ico);
                    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    info.Children.Add(new TextBlock { Text = name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                    info.Children.Add(new TextBlock { Text = kind, Opacity = 0.6, FontSize = 12 });
                    Grid.SetColumn(info, 1); row.Children.Add(info);
                    var del = new Button { Content = Localization.Localize("delete") };
                    // Each handler captures the b and name of its own row, so a button removes
                    // only the bot on its row by its BotID.
                    del.Click += async (s, e) =>
                    {
                        // Only one ContentDialog may be open: the list gives way to the confirmation
                        // (and an error) and opens again after it.
                        dlg.Hide();
                        var cd = new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("confirmRemoveBotTitle"),
                            Content = Localization.FormatText("confirmRemoveBotBody", name), PrimaryButtonText = Localization.Localize("delete"),
                            CloseButtonText = Localization.Localize("cancel"), DefaultButton = ContentDialogButton.Close };
                        // The server's list replaces the local one only after the call succeeds.
                        // Render then rebuilds the panel before the list opens again.
                        if (await cd.ShowAsync() == ContentDialogResult.Primary)
                            try { bots = await BridgeApi.GroupBotSetAsync(me.ImToken, me.UserId, ViewModel.GroupId, b.BotID, false); Render(); }
                            catch (Exception ex) { await new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("failed"), Content = ex.Message, CloseButtonText = Localization.Localize("ok") }.ShowAsync(); }
                        // The list reopens in every case, whether after cancel, a successful
                        // removal, or the error dialog. Its task is discarded because nothing
                        // waits on it.
                        _ = dlg.ShowAsync();
                    };
                    Grid.SetColumn(del, 2); row.Children.Add(del);
                    panel.Children.Add(row);
                }
            }
            Render();
            // Hiding the list for a removal completes this await, so the method can end while the
            // click handler keeps reopening the list.
            await dlg.ShowAsync();
        }

        /// <summary>
        /// Creates an invite link for the current group, copies it to the clipboard, and shows it
        /// with an option to revoke it.
        /// </summary>
        private async void OnGroupInviteLinkAsync()
        {
            var me = _args?.Me;
            if (me is null || string.IsNullOrEmpty(ViewModel.GroupId)) return;
            try
            {
                var url = await BridgeApi.InviteCreateAsync(me.ImToken, me.UserId, ViewModel.GroupId);
                // A null or empty link gives a toast, and nothing is copied or shown.
                if (string.IsNullOrEmpty(url)) { ViewModel.Toast = Localization.Localize("inviteLinkFailedGen"); return; }
                // The link is copied before the dialog opens, so it stays on the clipboard however
                // the dialog is closed.
                var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage(); pkg.SetText(url);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = Localization.Localize("inviteLinkCopiedTitle"),
                    Content = new TextBlock { Text = url + "\n\n" + Localization.Localize("inviteLinkHint"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
                    PrimaryButtonText = Localization.Localize("revokeLink"),
                    CloseButtonText = Localization.Localize("close"),
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    // Revoking happens only through the primary button. Its failure, like a
                    // failure to create or copy the link, ends in the "invite link failed" toast
                    // with the exception message.
                    await BridgeApi.InviteRevokeAsync(me.ImToken, me.UserId, ViewModel.GroupId);
                    ViewModel.Toast = Localization.Localize("linkRevoked");
                }
            }
            catch (Exception ex) { ViewModel.Toast = Localization.FormatText("inviteLinkFailed", ex.Message); }
        }
    }
}
