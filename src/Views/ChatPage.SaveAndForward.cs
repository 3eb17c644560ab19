/*
 * Belongs to the chat page. It saves an image to a file the user chooses, and it shows a dialog of
 * joined groups and friends so the user can pick a conversation to forward to. When a row is
 * tapped, the dialog stores that row's conversation id and name and closes itself, which lets the
 * awaiting caller read the choice. The record at the end carries the values passed when navigating
 * to a chat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    // MARK: - file save

    private async Task SaveImageAsAsync(string suggestedName, string src)
    {
        // Any failure in the picker, download, read or write is shown as a toast and is not
        // rethrown.
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = suggestedName,
            };
            // For example, "photo.png" offers ".png". A name without an extension falls back to
            // ".jpg", so the type list always has one entry.
            var ext = Path.GetExtension(suggestedName);
            picker.FileTypeChoices.Add(Localization.Localize("image"), new List<string> { !string.IsNullOrEmpty(ext) ? ext : ".jpg" });
            // In a desktop app, the picker has to be tied to the main window's handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
            var file = await picker.PickSaveFileAsync();
            // Null means the user cancelled, so nothing is written and no toast is shown.
            if (file == null) return;
            byte[] data;
            // Any source starting with "http", which includes "https", is downloaded. Anything
            // else is read as a local path.
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                data = await Net.DownloadBytesAsync(src);
            else
                data = await File.ReadAllBytesAsync(src);
            await File.WriteAllBytesAsync(file.Path, data);
            ViewModel.Toast = Localization.Localize("saved");
        }
        catch (Exception ex)
        {
            ViewModel.Toast = Localization.FormatText("saveFailed", ex.Message);
        }
    }

    // MARK: - forward

    private async Task<(string convId, string name)?> PickForwardTargetAsync()
    {
        // Both lists are loaded before the dialog is built. This method has no try block, so a
        // failure here reaches the caller.
        var friends = await IMService.Shared.GetFriendListAsync();
        var groups = await IMService.Shared.GetJoinedGroupsAsync();
        var panel = new StackPanel { Spacing = 2, Width = 380 };
        (string convId, string name)? picked = null;
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = Localization.Localize("forwardToTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            CloseButtonText = Localization.Localize("cancel"),
        };

        // The returned first item is the conversation id and the second is the shown name.
        void AddContactButton(string name, string face, string uid, string gid)
        {
            // A group id wins over a user id. If both are empty, the peer id is built from "".
            var convId = !string.IsNullOrEmpty(gid) ? Conversations.GroupId(gid) :
                Conversations.C2CPeer(!string.IsNullOrEmpty(uid) ? uid : "");
            var root = new Grid { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent), Padding = new Microsoft.UI.Xaml.Thickness(10, 8, 10, 8) };
            var bd = new Border { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18) };
            var sp = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
            sp.Children.Add(new Avatar(24) { FaceUrl = face, Size = 24 });
            sp.Children.Add(new TextBlock { Text = name, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
            bd.Child = sp;
            root.Children.Add(bd);
            // Hiding the dialog ends the ShowAsync await below, and the choice has already been
            // stored by then.
            root.Tapped += (_, _) =>
            {
                picked = (convId, name);
                dialog.Hide();
            };
            panel.Children.Add(root);
        }

        // The group header appears only when there are groups, but the friends header is always
        // added.
        if (groups.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = Localization.Localize("groupChatLabel"), FontSize = 11.5, Opacity = 0.55, Margin = new Microsoft.UI.Xaml.Thickness(8, 4, 0, 2) });
            // Entries that are not JSON objects are skipped, and missing fields become "".
            foreach (var g in groups.OfType<JsonObject>())
                AddContactButton((string?)g["groupName"] ?? "", (string?)g["faceURL"] ?? "", "", (string?)g["groupID"] ?? "");
        }
        panel.Children.Add(new TextBlock { Text = Localization.Localize("friendsLabel"), FontSize = 11.5, Opacity = 0.55, Margin = new Microsoft.UI.Xaml.Thickness(8, 6, 0, 2) });
        foreach (var f in friends.OfType<JsonObject>())
        {
            var fi = FriendItem.FromJson(f);
            AddContactButton(fi.Nickname, fi.FaceUrl, fi.UserId, "");
        }

        await dialog.ShowAsync();
        // Stays null when the dialog is closed with the cancel button.
        return picked;
    }
}

public sealed record ChatNavArgs(
    string PeerId,
    string ShowName,
    Credentials Me,
    string GroupId = "",
    string ConversationId = "",
    string FaceUrl = "",
    string DraftText = "");
