/*
 * Lets the user send a picked photo or video as a view-once message with a chosen destroy timer,
 * and browse the conversation's shared photos and files in a dialog. In the send path, each timer
 * button stores its seconds in a captured variable and hides the dialog, and a send happens only
 * if a value was stored. The shared-media dialog opens at once with a loading line. Once the local
 * search returns, its panel is rebuilt with a photo grid and a file list. A thumbnail click opens
 * the image viewer at that position, and a file click hides the dialog, resolves the file and
 * launches it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    private async void PickImage_Click(object s, RoutedEventArgs e)
    {
        // A null path means the picker was dismissed, so nothing else happens.
        var path = await PickFileAsync(new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".mp4", ".mov", ".webm", ".mkv" });
        if (path == null) return;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only the four listed video extensions count as video, so ".gif" or ".webp" is sent as
        // "image".
        var kind = ext is ".mp4" or ".mov" or ".webm" or ".mkv" ? "video" : "image";
        var panel = new StackPanel { Spacing = 2, Width = 320 };
        // This stays null when the dialog is closed with Cancel, which is what stops the send
        // below.
        long? pickedTtl = null;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("destroyTimeTitle"),
            Content = panel,
            CloseButtonText = Localization.Localize("cancel"),
        };
        // Seconds until destruction: 0 for immediately, 3600 is one hour, 86400 is one day, 259200
        // is 3 × 86400 and 604800 is 7 × 86400.
        var options = new (long Sec, string Label)[]
        {
            (0, Localization.Localize("ttlNow")),
            (3600, Localization.Localize("ttlHour1")),
            (86400, Localization.Localize("ttlDay1")),
            (259200, Localization.Localize("ttlDay3")),
            (604800, Localization.Localize("ttlDay7")),
        };
        foreach (var option in options)
        {
            var btn = new Button
            {
                Content = option.Label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 8, 8, 8),
            };
            // Each handler captures its own loop variable, so the clicked button supplies its own
            // seconds value.
            btn.Click += (_, _) =>
            {
                pickedTtl = option.Sec;
                dialog.Hide();
            };
            panel.Children.Add(btn);
        }
        await dialog.ShowAsync();
        // A ttl of 0 still counts as a choice here, because HasValue is tested rather than the
        // value.
        if (pickedTtl.HasValue)
            await ViewModel.SendViewOnceAsync(path, kind, pickedTtl.Value);
    }

    private async void SharedMedia_Click(object s, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = Localization.Localize("loading"), FontSize = 12, Opacity = 0.55 });
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("sharedMedia"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 480 },
            CloseButtonText = Localization.Localize("close"),
        };
        // ShowAsync is started but not awaited yet, so the dialog shows the loading text while the
        // searches run. The await at the end keeps the method alive until the dialog closes.
        var open = dlg.ShowAsync();

        List<JsonObject> images = [];
        List<JsonObject> files = [];
        try
        {
            // An empty query with a limit of 60 and a single content-type filter returns up to 60
            // local image messages.
            var imageRows = await IMService.Shared.SearchLocalMessagesAsync(ViewModel.ConversationId, "", 60, new IdList<int>(ChatMessage.CtImage));
            images = OrderMessagesNewestFirst(imageRows);
            var fileRows = await IMService.Shared.SearchLocalMessagesAsync(ViewModel.ConversationId, "", 60, new IdList<int>(ChatMessage.CtFile));
            files = OrderMessagesNewestFirst(fileRows);
        }
        catch
        {
            // Ignore the error, display it as blank.
        }

        // The loading text is replaced in place, and the open dialog shows the new content.
        panel.Children.Clear();
        panel.Children.Add(new TextBlock { Text = Localization.Localize("photo"), FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Opacity = 0.7 });
        // An empty list can mean either no images or a failed search, since the catch leaves both
        // lists empty.
        if (images.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = Localization.Localize("noSharedMedia"), FontSize = 12, Opacity = 0.5 });
        }
        else
        {
            var grid = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, MaxHeight = 260 };
            var urls = new List<string>();
            foreach (var m in images)
            {
                // The thumbnail prefers the snapshot url and falls back to the source url. A
                // message with neither is skipped.
                var src = (string)m["pictureElem"]?["snapshotPicture"]?["url"] ?? (string)m["pictureElem"]?["sourcePicture"]?["url"] ?? "";
                if (src.Length == 0) continue;
                // urls is appended only for messages that also get a grid item, so list index and
                // grid index stay aligned. The viewer receives the full source url when it exists.
                urls.Add((string)m["pictureElem"]?["sourcePicture"]?["url"] ?? src);
                grid.Items.Add(new Border { Width = 118, Height = 118, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 4, 4), Child = new Image { Source = UiHelper.Img(src), Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Width = 118, Height = 118 } });
            }
            grid.ItemClick += async (_, args) =>
            {
                // IndexOf returns -1 if the item is not found, and that case falls back to the
                // first image.
                var idx = grid.Items.IndexOf(args.ClickedItem);
                await OpenImageSequenceAsync(urls, idx < 0 ? 0 : idx);
            };
            panel.Children.Add(grid);
        }

        panel.Children.Add(new TextBlock { Text = Localization.Localize("file"), FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Opacity = 0.7, Margin = new Thickness(0, 6, 0, 0) });
        if (files.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = Localization.Localize("noSharedMedia"), FontSize = 12, Opacity = 0.5 });
        }
        else
        {
            // At most 30 of the up to 60 file messages fetched are listed.
            foreach (var m in files.Take(30))
            {
                var name = (string)m["fileElem"]?["fileName"] ?? "file";
                var url = (string)m["fileElem"]?["sourceUrl"] ?? "";
                var time = UiHelper.TimeSmart((long?)m["sendTime"] ?? 0);
                // The message JSON is serialized per row so the click handler can rebuild a
                // ChatMessage from it.
                var raw = m.ToJsonString();
                var btn = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(6, 5, 6, 5),
                };
                var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10 };
                row.Children.Add(new FontIcon { Glyph = "\uE7C3", FontSize = 15, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEAccentBrush"] });
                var txt = new StackPanel { Spacing = 1 };
                txt.Children.Add(new TextBlock { Text = name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300 });
                txt.Children.Add(new TextBlock { Text = time, FontSize = 11, Opacity = 0.55 });
                row.Children.Add(txt);
                btn.Content = row;
                btn.Click += async (_, _) =>
                {
                    dlg.Hide();
                    // A null result from resolving means nothing is launched.
                    var local = await ResolveMediaAsync(new ChatMessage { Kind = "file", RawJson = raw, MediaUrl = url });
                    if (local != null) await LaunchOpenMediaAsync(local);
                };
                panel.Children.Add(btn);
            }
        }
        await open;
    }

    // The shared-media grid opens its images in the viewer window, which can step through them.
    private Task OpenImageSequenceAsync(List<string> urls, int index)
    {
        // The viewer is opened synchronously, and a completed task is returned to match the
        // awaited signature.
        new ImageViewerWindow(urls, index).Activate();
        return Task.CompletedTask;
    }

    // A shared file: a remote one opens in the browser, a local (decrypted) one in its app.
    private async Task LaunchOpenMediaAsync(string src)
    {
        // The "http" prefix check also matches "https" urls, and any other value is treated as a
        // local file path.
        if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) await Windows.System.Launcher.LaunchUriAsync(new Uri(src));
        else await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(src));
    }
}
