/*
 * Handles taps and clicks on the chat page: it sends a tapped message to an open or play action
 * chosen by its Kind, shows a sender's profile, sends reactions, resends messages, renames or
 * leaves a group, and inserts stickers into the draft. All handlers act on the element's
 * DataContext or on ViewModel state. The message-tap, rename and quit handlers catch exceptions
 * and show the message text through ViewModel.Toast.
 */
using System;
using RenteZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// Runs only when the sender is a FrameworkElement whose DataContext is a ChatMessage.
    /// Otherwise the tap is left unhandled and keeps routing.
    /// </summary>
    private async void MessageList_Tapped(object sender, TappedRoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement { DataContext: ChatMessage m }) return;
            // Set before the switch, so a message whose Kind matches no case still consumes the
            // tap and does nothing.
            e.Handled = true;
            switch (m.Kind)
            {
                case "voice": await PlayVoiceAsync(m); break;
                case "video":
                // Both "video" and "roundvideo" open through the same video path.
                case "roundvideo": await OpenVideoAsync(m); break;
                case "file": await OpenFileAsync(m); break;
                case "poll": await OpenPollAsync(m); break;
                case "call": await RedialAsync(m); break;
                case "viewonce": await OpenViewOnceAsync(m); break;
                case "image": await OpenImageAsync(m); break;
            }
        }
        catch (Exception ex) { ViewModel.Toast = ex.Message; }
    }

    // Show the profile of another user's message sender.
    private async void Avatar_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps on your own messages are ignored and left unhandled.
        if (sender is not FrameworkElement { DataContext: ChatMessage m } || m.IsMine) return;
        e.Handled = true;
        // Falls back when SenderName is empty. In a group it shows the SenderId. Otherwise it
        // shows the page title. A null ViewModel counts as not a group.
        var name = string.IsNullOrEmpty(m.SenderName) ? (ViewModel?.IsGroup ?? false ? m.SenderId : TitleText.Text) : m.SenderName;
        await UserProfileDialog.ShowAsync(XamlRoot, m.SenderId, name, m.SenderFace);
    }

    private async void Reaction_Activate(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ReactionChip chip }) return;
        // Sends the chip's Owner and Emoji to the view model, which decides what the reaction
        // does.
        await ViewModel.SendReactionAsync(chip.Owner, chip.Emoji);
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ChatMessage m }) return;
        await ViewModel.ResendAsync(m);
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        // Renaming applies only to group chats.
        if (!ViewModel.IsGroup) return;
        var box = new TextBox { Text = TitleText.Text, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["EEInput"] };
        var dlg = new ContentDialog { XamlRoot = XamlRoot, Title = RenteZo.Data.Localization.Localize("renameGroup"), Content = box, PrimaryButtonText = RenteZo.Data.Localization.Localize("save"), CloseButtonText = RenteZo.Data.Localization.Localize("cancel"), DefaultButton = ContentDialogButton.Primary };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        var name = box.Text.Trim();
        // Trimmed text is used, so a blank or whitespace-only name is silently dropped.
        if (name.Length == 0) return;
        try
        {
            await RenteZo.Im.IMService.Shared.SetGroupNameAsync(ViewModel.GroupId, name);
            // The title and toast update only after the service call succeeds. On failure the old
            // title stays.
            TitleText.Text = name;
            ViewModel.Toast = RenteZo.Data.Localization.Localize("renamed");
        }
        catch (Exception ex) { ViewModel.Toast = RenteZo.Data.Localization.FormatText("renameFailed", ex.Message); }
    }

    private async void Quit_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsGroup) return;
        var confirm = new ContentDialog { XamlRoot = XamlRoot, Title = RenteZo.Data.Localization.Localize("quitGroupTitle"), Content = RenteZo.Data.Localization.Localize("quitGroupBody"),
            PrimaryButtonText = RenteZo.Data.Localization.Localize("quit"), CloseButtonText = RenteZo.Data.Localization.Localize("cancel"), DefaultButton = ContentDialogButton.Close };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        // The chat closes only after the quit succeeds. The null check skips closing when no shell
        // page is current.
        try { await RenteZo.Im.IMService.Shared.QuitGroupAsync(ViewModel.GroupId); ShellPage.Current?.CloseCurrentChat(); }
        catch (Exception ex) { ViewModel.Toast = ex.Message; }
    }

    // Sticker picker.
    private async void Sticker_Click(object sender, RoutedEventArgs e)
    {
        var grid = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, MaxWidth = 400, MaxHeight = 320 };
        // Each sticker string becomes a 30pt TextBlock item, and its Text is what gets inserted.
        grid.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Stickers, s => new TextBlock { Text = s, FontSize = 30, Margin = new Microsoft.UI.Xaml.Thickness(4) }));
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = RenteZo.Data.Localization.Localize("stickerTitle"), Content = grid, CloseButtonText = RenteZo.Data.Localization.Localize("close") };
        // Appends to the draft rather than replacing it, closes the picker and returns focus to
        // the draft box.
        grid.ItemClick += (_, ev) => { if (ev.ClickedItem is TextBlock tb) { ViewModel.DraftText += tb.Text; dialog.Hide(); DraftBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic); } };
        await dialog.ShowAsync();
    }
}
