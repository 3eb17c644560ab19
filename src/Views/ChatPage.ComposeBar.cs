/*
 * Handlers for the chat page's compose area that take input from a dialog, drag-and-drop and the
 * clipboard and pass it to the view model or the IM service. Poll creation shows a dialog, checks
 * the trimmed question and options, then calls CreatePollAsync. Dropped files are sent one at a
 * time in drop order, routed by extension. Pasted bitmaps are re-encoded to a temporary PNG and
 * sent as images. Dismissing a group asks for confirmation first, and any failure is shown as a
 * toast.
 */
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    private async void OnCreatePoll(object sender, RoutedEventArgs e)
    {
        var question = new TextBox { PlaceholderText = Localization.Localize("pollQuestion"), Style = (Style)Application.Current.Resources["EEInput"] };
        var opts = new TextBox { PlaceholderText = Localization.Localize("pollOptionsPlaceholder"), AcceptsReturn = true, MinHeight = 100, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
        var multi = new CheckBox { Content = Localization.Localize("allowMulti") };
        var anon = new CheckBox { Content = Localization.Localize("anonPoll") };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("createPoll"),
            Content = new StackPanel { Spacing = 10, Width = 360, Children = { question, opts, multi, anon } },
            PrimaryButtonText = Localization.Localize("start"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var q = question.Text.Trim();
        // Each line is one option. Trim also strips the '\r' of CRLF text, blank lines are
        // dropped, and Distinct is case-sensitive, so "Yes", " yes" and "Yes " give two options:
        // "Yes" and "yes".
        var options = opts.Text.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        // These checks run after the dialog has closed, so invalid input only raises a toast and
        // what was typed is lost.
        if (q.Length == 0) { ViewModel.Toast = Localization.Localize("needPollQuestion"); return; }
        if (options.Count < 2) { ViewModel.Toast = Localization.Localize("needTwoOptions"); return; }
        await ViewModel.CreatePollAsync(q, options, multi.IsChecked == true, anon.IsChecked == true);
    }

    private async void OnBottomDrop(object sender, DragEventArgs e)
    {
        // Drops that carry no storage items, such as plain text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        var imgExts = new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };
        var vidExts = new[] { ".mp4", ".mov", ".webm", ".mkv", ".avi" };
        foreach (var item in items)
        {
            // Only files are handled, so dropped folders are skipped without notice.
            if (item is StorageFile f)
            {
                var ext = Path.GetExtension(f.Path).ToLowerInvariant();
                // The extension is lowercased first, so "PHOTO.JPG" goes to the image command.
                // Unlisted extensions, and files with no extension, go to the generic file
                // command.
                if (imgExts.Contains(ext))
                    await ViewModel.SendImageCommand.ExecuteAsync(f.Path);
                else if (vidExts.Contains(ext))
                    await ViewModel.SendVideoCommand.ExecuteAsync(f.Path);
                else
                    await ViewModel.SendFileCommand.ExecuteAsync(f.Path);
            }
        }
    }

    private async void OnInputPaste(object sender, TextControlPasteEventArgs e)
    {
        var dp = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Only bitmap content is taken over; for text, Handled stays false and the normal paste
        // runs.
        if (!dp.Contains(StandardDataFormats.Bitmap)) return;
        // This is set before the first await because the async void handler returns to its caller
        // there, and a later change would not stop the default paste.
        e.Handled = true;
        try
        {
            var streamRef = await dp.GetBitmapAsync();
            using var stream = await streamRef.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var pixels = await decoder.GetPixelDataAsync();
            // The millisecond timestamp keeps the names of successive pastes apart.
            var tempPath = Path.Combine(Path.GetTempPath(), $"rentezo_paste_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png");
            // The using block closes the file before the send, so the PNG on disk is complete.
            using (var fileStream = new FileStream(tempPath, FileMode.Create))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, fileStream.AsRandomAccessStream());
                // Pixel format, alpha mode and size come from the decoder, so the raw bytes are
                // written back unchanged at a fixed 96 DPI.
                encoder.SetPixelData(decoder.BitmapPixelFormat, decoder.BitmapAlphaMode, decoder.PixelWidth, decoder.PixelHeight, 96, 96, pixels.DetachPixelData());
                await encoder.FlushAsync();
            }
            await ViewModel.SendImageCommand.ExecuteAsync(tempPath);
        }
        catch (Exception ex)
        {
            ViewModel.Toast = Localization.FormatText("pasteImageFailed", ex.Message);
        }
    }

    private async void OnDismissGroupClicked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsGroup) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("dismissGroupTitle"),
            Content = Localization.Localize("dismissGroupBody"),
            PrimaryButtonText = Localization.Localize("dismiss"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            await IMService.Shared.DismissGroupAsync(ViewModel.GroupId);
            // The chat closes only after the dismissal succeeds. On an exception the message is
            // shown and the chat stays open.
            ShellPage.Current?.CloseCurrentChat();
        }
        catch (Exception ex)
        {
            ViewModel.Toast = ex.Message;
        }
    }
}
