/*
 * Shows the chat page's dialogs for polls, plain media and view-once media, and offers a generic
 * file picker. OpenPollAsync loads the poll through the view model and shows either option
 * controls or results. From that dialog it either ends the poll through the bridge API, or sends
 * the picked indices and shows the returned results in a second dialog. ShowViewOnceDialog reads
 * the media type and expiry from the message's envelope or raw JSON, marks expired messages in
 * place, and otherwise shows the media, burning it after close when needed. Both media dialogs
 * pause and detach the player once the dialog returns.
 */
using RenteZo.Data;
using RenteZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using WinRT.Interop;

namespace RenteZo.Views
{
    public sealed partial class ChatPage : Page
    {
        private async Task OpenPollAsync(ChatMessage m)
        {
            // Nothing is shown when the message has no poll id or the view model returns no poll.
            if (string.IsNullOrEmpty(m.PollId)) return;
            var p = await ViewModel.GetPollAsync(m.PollId);
            if (p == null) return;
            var closed = p.Closed;
            var hasVoted = p.MyVote.Count > 0;
            var panel = new StackPanel { Spacing = 10, Width = 360 };
            panel.Children.Add(new TextBlock { Text = p.Question, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Holds one entry per option in option order, with exactly one of the pair set, so a
            // position in this list equals the option index sent when voting.
            var picks = new List<(CheckBox? cb, RadioButton? rb)>();
            if (!closed)
            {
                for (int i = 0; i < p.Options.Count; i++)
                {
                    bool picked = p.MyVote.Contains(i);
                    if (p.Multi)
                    {
                        var cb = new CheckBox { Content = p.Options[i], IsChecked = picked };
                        picks.Add((cb, null));
                        panel.Children.Add(cb);
                    }
                    else
                    {
                        // A shared group name makes the radio buttons mutually exclusive, so a
                        // single-choice poll yields at most one pick.
                        var rb = new RadioButton { Content = p.Options[i], GroupName = "pollopt", IsChecked = picked };
                        picks.Add((null, rb));
                        panel.Children.Add(rb);
                    }
                }
                // An open poll shows results under the choices only after the user has voted; a
                // closed poll shows results alone and leaves picks empty.
                if (hasVoted) AppendPollResults(panel, p);
            }
            else AppendPollResults(panel, p);
            // A null button text hides that button: closed polls get no vote button, and only the
            // sender of an open poll gets the end-poll button.
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = Localization.Localize(closed ? "pollEndedTitle" : "pollTitle"),
                Content = new ScrollViewer { Content = panel, MaxHeight = 440 },
                PrimaryButtonText = closed ? null : Localization.Localize(hasVoted ? "changeVote" : "voteAction"),
                SecondaryButtonText = (m.IsMine && !closed) ? Localization.Localize("endPoll") : null,
                CloseButtonText = Localization.Localize("close"),
                DefaultButton = closed ? ContentDialogButton.Close : ContentDialogButton.Primary
            };
            var r = await dialog.ShowAsync();
            if (r == ContentDialogResult.Secondary)
            {
                // Ending the poll needs the signed-in session; without it the dialog simply
                // returns, and a failed call becomes a toast carrying the exception message.
                var s = _args?.Me;
                if (s != null)
                {
                    try
                    {
                        await RenteZo.Data.BridgeApi.PollCloseAsync(s.ImToken, s.UserId, m.PollId);
                        ViewModel.Toast = Localization.Localize("pollClosed");
                    }
                    catch (Exception ex) { ViewModel.Toast = Localization.FormatText("endFailed", ex.Message); }
                }
                return;
            }
            // Closing or dismissing the dialog does nothing further.
            if (r != ContentDialogResult.Primary || closed) return;
            // Each pick maps to its index when checked, otherwise to -1, and the -1 entries are
            // dropped; for example B and C checked out of A, B, C gives [1, 2]. A null IsChecked
            // counts as not chosen.
            var chosen = picks.Select((t, i) => (t.cb?.IsChecked ?? t.rb?.IsChecked ?? false) ? i : -1).Where(i => i >= 0).ToList();
            if (chosen.Count == 0) { ViewModel.Toast = Localization.Localize("pickOption"); return; }
            var res = await ViewModel.VotePollAsync(m.PollId, chosen);
            // A null vote result means no results dialog is shown.
            if (res == null) return;
            var rp = new StackPanel { Spacing = 10, Width = 360 };
            rp.Children.Add(new TextBlock { Text = res.Question, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            AppendPollResults(rp, res);
            await new ContentDialog { XamlRoot = this.XamlRoot, Title = Localization.Localize("pollResult"), Content = new ScrollViewer { Content = rp, MaxHeight = 440 }, CloseButtonText = Localization.Localize("close") }.ShowAsync();
        }
        private async Task ShowMediaDialog(ChatMessage m)
        {
            // A null path means the media could not be resolved, so no dialog opens.
            var path = await ResolveMediaAsync(m);
            if (path == null) return;
            // RelativeOrAbsolute lets the path be either a local file path or an http URL.
            var mp = new MediaPlayerElement { AreTransportControlsEnabled = true, AutoPlay = true, MaxWidth = 900, MaxHeight = 560, Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path, UriKind.RelativeOrAbsolute)) };
            var dialog = new ContentDialog { XamlRoot = this.XamlRoot, Content = mp, CloseButtonText = Localization.Localize("close") };
            await dialog.ShowAsync();
            // Pausing and clearing Source stops playback after the dialog closes; any error here
            // is ignored.
            try { mp.MediaPlayer?.Pause(); mp.Source = null; } catch { }
        }

        private async Task ShowViewOnceDialog(ChatMessage m)
        {
            var envelope = ViewModel.SecretEnvelopeOf(m);
            var mediaType = (string?)envelope?["mediaType"] ?? "";
            long expireAt = (long?)envelope?["expireAt"] ?? 0;
            // When the envelope gives no media type, customElem.data in the raw JSON is read
            // instead; its value is itself a JSON string, hence the second parse. A missing type
            // or any parse error falls back to "image".
            if (string.IsNullOrEmpty(mediaType))
            {
                try
                {
                    var raw = JsonNode.Parse(m.RawJson ?? "{}")?.AsObject();
                    var data = raw?["customElem"]?["data"]?.ToString() ?? "";
                    var root = JsonNode.Parse(data)?.AsObject();
                    mediaType = (string?)root?["mediaType"] ?? "image";
                    expireAt = (long?)root?["expireAt"] ?? 0;
                }
                catch { mediaType = "image"; }
            }
            // expireAt is in Unix milliseconds; zero means the media has no time limit.
            var timed = expireAt > 0;
            if (timed && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= expireAt)
            {
                // An expired message is rewritten on the UI thread into its expired state, and
                // change notifications for CanOpenAttach and AttachDim are raised so bindings on
                // them re-read.
                RunOnUiThread(() =>
                {
                    m.ContentType = 548;
                    m.ViewOnceExpiredBox = true;
                    m.Text = Localization.Localize(m.IsMine ? "viewOnceMineExpired" : "viewOnceTimedExpired");
                    m.OnPropertyChanged(nameof(m.CanOpenAttach));
                    m.OnPropertyChanged(nameof(m.AttachDim));
                });
                return;
            }
            var path = await ResolveMediaAsync(m);
            if (path == null) return;
            FrameworkElement content;
            if (mediaType == "video")
            {
                content = new MediaPlayerElement { AreTransportControlsEnabled = true, AutoPlay = true, MaxWidth = 800, MaxHeight = 520, Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path, UriKind.RelativeOrAbsolute)) };
            }
            else
            {
                content = new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute)), Stretch = Stretch.Uniform, MaxWidth = 800, MaxHeight = 520 };
            }
            // Whole minutes left, never below 1: 150000 ms left gives 2, and 30000 ms gives 0,
            // which is raised to 1.
            var left = timed ? Math.Max(1, (expireAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60000) : 0;
            // Only untimed media from someone else is burned on close; own and timed messages just
            // close.
            var burnOnClose = !timed && !m.IsMine;
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = timed ? Localization.FormatText("viewOnceTimed", FmtLeft(left)) : Localization.Localize(m.IsMine ? "viewOnceMinePreview" : "viewOnceBurn"),
                Content = content,
                CloseButtonText = Localization.Localize(burnOnClose ? "closeAndBurn" : "close")
            };
            await dialog.ShowAsync();
            if (content is MediaPlayerElement mpe) { try { mpe.MediaPlayer?.Pause(); mpe.Source = null; } catch { } }
            if (burnOnClose)
            {
                // After burning, the local copy is deleted unless the path is an http URL; a
                // missing file or a failed delete is ignored.
                await ViewModel.BurnViewOnceAsync(m);
                try { if (!path.StartsWith("http", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Returns the chosen file's path, or null when the user cancels.
        /// </summary>
        private static async Task<string?> PickFileGeneric(string[]? exts)
        {
            var picker = new FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(App.MainWindowInstance);
            // The picker is bound to the main window's handle before it is shown.
            InitializeWithWindow.Initialize(picker, hwnd);
            picker.FileTypeFilter.Clear();
            // A null list admits all file types through the "*" filter.
            if (exts != null) foreach (var e in exts) picker.FileTypeFilter.Add(e);
            else picker.FileTypeFilter.Add("*");
            var f = await picker.PickSingleFileAsync();
            return f?.Path;
        }
    }
}
