/*
 * Handles the chat page's input and message interactions. These cover reply suggestions, pasting
 * and dropping media, voice recording, opening or playing tapped media, the message context menu,
 * quote jumps, file pickers, bot forms and group actions. Most handlers read the current message
 * or input and pass the real work to ViewModel, reporting results and errors through
 * ViewModel.Toast. The context-menu handlers share _menuTarget, which OnMessageRightTapped sets
 * before the flyout opens. Voice playback keeps one player at a time in _voicePlayer and
 * _voicePlayingId, and StopVoicePlayback is the single place that tears it down.
 */
using RenteZo.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
    // ---- AI 回复建议（#2）----
    void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        // The suggestion text is the button's Content; a button whose content is not a string
        // applies nothing, but the draft box still gets focus.
        var text = (sender as Microsoft.UI.Xaml.Controls.Button)?.Content as string;
        if (text != null) ViewModel.ApplySuggestion(text);
        DraftBox.Focus(FocusState.Programmatic);
    }

    void OnDismissSuggestions(object sender, RoutedEventArgs e) => ViewModel.DismissSuggestions();

    // ---- 粘贴/拖拽收图（#3）----
    async void OnDraftPaste(object sender, Microsoft.UI.Xaml.Controls.TextControlPasteEventArgs e)
    {
        try
        {
            // Only bitmap content is intercepted; for any other clipboard content the handler
            // returns without setting Handled, so normal text paste goes ahead.
            var dp = Clipboard.GetContent();
            if (!dp.Contains(StandardDataFormats.Bitmap)) return;
            // Handled is set before the first await, while the paste event is still being
            // processed, so the image is not also inserted into the box as text.
            e.Handled = true;                                       // 图片不当文本贴进输入框
            var png = ClipboardPng.ClipboardImageToPngBytes();
            if (png == null || png.Length == 0) return;
            // The PNG is uploaded first, and the message goes out only when the upload returns a
            // non-empty suffix; the local bytes are sent as base64 together with the "eimg:"
            // reference.
            var suffix = await ViewModel.UploadImageBytesToCloudAsync(png, "chat-paste.png");
            if (!string.IsNullOrEmpty(suffix)) await ViewModel.SendImageB64Async(Convert.ToBase64String(png), "eimg:" + suffix);
        }
        catch { }
    }

    void OnDragOver(object sender, DragEventArgs e)
    {
        // Only dropped storage items are accepted, as a copy; other drag content leaves
        // AcceptedOperation unchanged, so the drop is not offered.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = Localization.Localize("dropToSend");
        }
    }

    async void OnDrop(object sender, DragEventArgs e)
    {
        try
        {
            // Items are sent one by one in drop order; any exception ends the loop silently, so
            // items after a failing one are not sent.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var it in items)
            {
                // The extension is lower-cased before matching, so "PHOTO.JPG" goes as an image; a
                // null name gives no extension and falls through to a plain file.
                var ext = System.IO.Path.GetExtension(it.Name ?? "").ToLowerInvariant();
                if (ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif") await ViewModel.SendImageCommand.ExecuteAsync(it.Path);
                else if (ext is ".mp4" or ".mov" or ".webm" or ".mkv" or ".avi") await ViewModel.SendVideoCommand.ExecuteAsync(it.Path);
                else await ViewModel.SendFileCommand.ExecuteAsync(it.Path);
            }
        }
        catch { }
    }

    // ---- 语音留言（#3）：点麦克风开始/结束录音，停止后自动发送 ----
    async void OnVoiceRecordClick(object sender, RoutedEventArgs e)
    {
        // One button toggles recording: when idle it starts, otherwise it stops and sends.
        if (!_recorder.Recording)
        {
            try
            {
                // If starting throws, for example because microphone access is denied, the icon
                // and background stay unchanged and the error is toasted.
                await _recorder.StartAsync();
                VoiceMsgIcon.Glyph = "\uE71A";
                BtnVoiceMsg.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68));
                ViewModel.Toast = Localization.Localize("recordingTapSend");
            }
            catch (Exception ex) { ViewModel.Toast = Localization.FormatText("micDenied", ex.Message); }
            // The start branch returns here so the same click never falls into the stop path
            // below.
            return;
        }
        // The icon is restored and the background cleared before stopping, so the button looks
        // idle even if StopAsync fails.
        VoiceMsgIcon.Glyph = "\uE720";
        // ClearValue drops the local background so the control returns to its styled background.
        BtnVoiceMsg.ClearValue(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty);
        try
        {
            // StopAsync gives the recorded file path and its duration; an empty path means there
            // is nothing to send.
            var (file, dur) = await _recorder.StopAsync();
            if (!string.IsNullOrEmpty(file)) await ViewModel.SendVoiceAsync(file, dur);
        }
        catch (Exception ex) { ViewModel.Toast = Localization.FormatText("recordFailed", ex.Message); }
    }

    // ---- 媒体消息点按（B1）----
    async void OnMediaTapped(object sender, TappedRoutedEventArgs e)
    {
        var m = (sender as FrameworkElement)?.DataContext as ChatMessage;
        // Revoked messages open nothing, and kinds other than the four handled below are ignored.
        if (m == null || m.IsRevoked) return;
        switch (m.Kind)
        {
            case "image": await OpenImageAsync(m); break;
            case "voice": await PlayVoiceAsync(m); break;
            case "video": await OpenVideoAsync(m); break;
            case "file": await OpenFileAsync(m); break;
        }
    }

    async System.Threading.Tasks.Task<string?> ResolveMediaAsync(ChatMessage m)
    {
        // Secret media stored at an http URL must be decrypted to a temporary file first; the
        // toast is shown while decryption runs and cleared once it returns.
        if (m.IsSecret && m.MediaUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            ViewModel.Toast = Localization.Localize("decrypting");
            var p = await ViewModel.DecryptMediaToTempAsync(m);
            ViewModel.Toast = null;
            return p;
        }
        // Any other message uses MediaUrl as it is, whether local path or URL; an empty one gives
        // null, and callers then do nothing.
        return string.IsNullOrEmpty(m.MediaUrl) ? null : m.MediaUrl;
    }

    async Task OpenImageAsync(ChatMessage m)
    {
        // For view-once images the resolved source only acts as a gate: the view-once flow opens
        // the media itself.
        var src = await ResolveMediaAsync(m);
        if (src == null) return;
        // The viewer receives a save callback that suggests a timestamped name of the form
        // Vutalk_yyyyMMdd_HHmmss.jpg.
        if (m.IsViewOnce) await OpenViewOnceAsync(m);                 // 阅后即焚
        else new ImageViewerWindow(src, s => SaveMediaAsAsync(s, $"Vutalk_{DateTimeOffset.Now:yyyyMMdd_HHmmss}.jpg")).Activate();
    }

    async Task PlayVoiceAsync(ChatMessage m)
    {
        // 再点正在播放的同一条语音：停止播放
        if (_voicePlayingId == m.ClientMsgId && _voicePlayer != null)
        {
            // Tapping the message that is already playing stops it instead of restarting it.
            StopVoicePlayback();
            return;
        }
        var src = await ResolveMediaAsync(m);
        // Playback stops only after resolution succeeds, so a failed resolve leaves the current
        // voice playing.
        if (src == null) return;

        // —— 切到下一条语音：先关掉正在播放的上一条 ——
        StopVoicePlayback();

        // —— 开始播放 ——
        _voicePlayer = new Windows.Media.Playback.MediaPlayer
        {
            Source = Windows.Media.Core.MediaSource.CreateFromUri(
                new Uri(src, UriKind.RelativeOrAbsolute))
        };
        // MediaEnded is raised off the UI thread, so cleanup is queued on the page's dispatcher.
        _voicePlayer.MediaEnded += (_, _) =>DispatcherQueue.TryEnqueue(StopVoicePlayback); //需要确保是在正确的线程上访问ui
        // The id is recorded so a second tap on this message is recognised by the check at the
        // top.
        _voicePlayingId = m.ClientMsgId;
        _voicePlayer.Play();
    }

    void StopVoicePlayback()
    {
        // Errors from pausing or disposing are swallowed so the fields below are always reset.
        try { 
            _voicePlayer?.Pause();
            _voicePlayer?.Dispose();
        } catch { }


        // The id is reset to empty so no message still counts as playing and a later tap on the
        // same one starts it again.
        _voicePlayer = null;
        //清楚让点先前的id
        _voicePlayingId = "";
    }

    async Task OpenVideoAsync(ChatMessage m)
    {
        var src = await ResolveMediaAsync(m);
        if (src == null) return;
        if (m.IsViewOnce) await OpenViewOnceAsync(m);                 // 阅后即焚视频
        else
        {
            // A fresh player is made for each open and handed to the video window.
            var player = new Windows.Media.Playback.MediaPlayer { Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(src, UriKind.RelativeOrAbsolute)) };
            new VideoPlayerWindow(player).Activate();
        }
    }

    async Task OpenFileAsync(ChatMessage m)
    {
        var src = await ResolveMediaAsync(m);
        if (src == null) return;
        // 下载到公共位置"下载/Vutalk"：用远端带的真实文件名
        var fileName = FileNameOf(m);
        // Files are saved to Downloads\Vutalk under the user profile; CreateDirectory does nothing
        // when the folder already exists.
        var downloadsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Vutalk");
        Directory.CreateDirectory(downloadsDir);
        var dest = System.IO.Path.Combine(downloadsDir, fileName);
        try
        {
            // Remote files are downloaded in full into memory and written out; local sources are
            // copied. Both overwrite an existing file of the same name.
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                ViewModel.Toast = Localization.Localize("downloading");
                var bytes = await Net.DownloadBytesAsync(src);
                await File.WriteAllBytesAsync(dest, bytes);
                ViewModel.Toast = null;
            }
            else File.Copy(src, dest, true);
            // explorer.exe with /select opens the folder with the saved file highlighted.
            Process.Start("explorer.exe", "/select,\"" + dest + "\"");  // 打开所在目录（真实文件名）
        }
        catch (Exception ex) { ViewModel.Toast = Localization.FormatText("downloadFailed", ex.Message); }
    }

    string FileNameOf(ChatMessage m)
    {
        //加密消息：信封里的文件名
        var en = (string?)ViewModel.SecretEnvelopeOf(m)?["fileName"];
        // The name comes from the secret envelope first, then from fileElem.fileName in the
        // message's raw JSON, and finally from the id.
        if (!string.IsNullOrWhiteSpace(en)) return SafeName(en);
        //普通文件
        try
        {
            // A missing RawJson is parsed as "{}", and malformed JSON is swallowed by the catch,
            // so both fall through to the id-based name.
            var fe = JsonNode.Parse(m.RawJson ?? "{}")?.AsObject()["fileElem"];
            var n = (string?)fe?["fileName"];
            if (!string.IsNullOrWhiteSpace(n)) return SafeName(n);
        }
        catch { }
        // The id-based name keeps at most the first 8 characters: an id "a1b2c3d4e5" gives
        // "Vutalk_a1b2c3d4", a 5-character id is used whole.
        return "Vutalk_" + m.ClientMsgId[..Math.Min(8, m.ClientMsgId.Length)];
    }
    static string SafeName(string name)
    {
        // Each invalid file-name character becomes '_', so "q1:report/v2.pdf" becomes
        // "q1_report_v2.pdf" and the name cannot point into another folder.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    /// <summary>阅后即焚：第一次打开的人触发，开窗显示 数字+"后此消息将自动消失" 倒计时（N0）。</summary>
    async Task OpenViewOnceAsync(ChatMessage m)
    {
        // Only in a one-to-one chat, and only for a message from the other person, a typing signal
        // is sent that expires after 3 seconds.
        if (string.IsNullOrEmpty(ViewModel.GroupId) && m.IsSentByOther) await ViewModel.SendTypingSignalAsync(true, ttlSeconds: 3);
        int? left = null;
        // The ViewModel may return a null task, which is replaced by a completed null result;
        // exceptions are swallowed, so every failure ends in the "unavailable" toast.
        try { left = await (ViewModel.CreateOrOpenViewOnceCountdownAsync(m) ?? Task.FromResult<int?>(null)); } catch { }

        if (left == null)
        {
            ViewModel.Toast = Localization.Localize("viewOnceCountdownUnavailable");
            return;
        }

        // The window gets the remaining time and localized labels; once its countdown expires, the
        // message is destroyed everywhere.
        var window = new ViewOnceCountdownWindow(left)
        {
            TitleText  = Localization.Localize("viewOnceCountdownWindowTitle"),
            PromptText = Localization.Localize("viewOncePrompt"),
            DaysUnitText = Localization.Localize("unitDays"),
            HoursUnitText = Localization.Localize("countdownUnitHours"),
            MinutesUnitText = Localization.Localize("countdownUnitMinutes"),
        };

        window.CountdownExpired += async () =>
            await ViewModel.DestroyMessageEverywhereAsync(m);

        // The countdown window opens before the dialog is awaited, so both show at the same time.
        window.Activate();
        // The media itself shows in the view-once dialog (ChatPage.PollAndViewOnce.cs) beside the countdown.
        await ShowViewOnceDialog(m);
    }
    /// <summary>阅后即焚倒计时：分钟 → "N分钟 / N小时 / N天"。</summary>
    static string FmtLeft(long minutes)
    {
        // Minutes map to the largest unit with integer division: 45 gives 45 minutes, 90 gives 1
        // hour, 3000 gives 2 days.
        if (minutes < 1440) return minutes < 60 ? Localization.FormatText("unitMinutes", minutes) : Localization.FormatText("unitHours", minutes / 60);
        return Localization.FormatText("unitDays", minutes / 1440);
    }


    void RunOnUiThread(Action a)
    {
        // The action runs inline on the UI thread, otherwise it is queued; TryEnqueue can return
        // false, and then the action is dropped.
        if (DispatcherQueue.HasThreadAccess) a(); else DispatcherQueue.TryEnqueue(() => a());
    }
    async Task SaveMediaAsAsync(string src, string suggestedName)
    {
        try
        {
            // The suggested name's extension becomes the only type choice, with ".bin" when the
            // name has none.
            var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = suggestedName };
            var ext = System.IO.Path.GetExtension(suggestedName);
            if (string.IsNullOrEmpty(ext)) ext = ".bin";
            picker.FileTypeChoices.Add("文件", new System.Collections.Generic.List<string> { ext });
            // A desktop picker needs a window handle before it can be shown, so it is initialized
            // first.
            RunOnUiThread(() => RenteZo.Views.PickerWindow.TryInitializePicker(picker));
            var file = await picker.PickSaveFileAsync();
            // A cancelled picker returns null; the user gets a toast and nothing is written.
            if (file == null) { RunOnUiThread(() => ViewModel.Toast = Localization.Localize("saveAsCancel")); return; }
            // Remote sources are downloaded into memory; local ones are read whole, then written
            // into the chosen storage file.
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var bytes = await RenteZo.Data.Net.DownloadBytesAsync(src);
                await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
            }
            else
            {
                await Windows.Storage.FileIO.WriteBytesAsync(file, await System.IO.File.ReadAllBytesAsync(src));
            }
            RunOnUiThread(() => ViewModel.Toast = Localization.FormatText("saved", file.Path));
        }
        catch (Exception ex) { RunOnUiThread(() => ViewModel.Toast = Localization.FormatText("saveFailed", ex.Message)); }
    }




    // ---- 发送媒体（多类型）----
    async void OnPickImage(object sender, RoutedEventArgs e)
    {
        // Each picker handler sends only when a file was chosen; a cancelled picker gives null and
        // nothing is sent.
        var p = await PickFileAsync(new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" });
        if (p != null) await ViewModel.SendImageCommand.ExecuteAsync(p);
    }

    async void OnPickFile(object sender, RoutedEventArgs e)
    {
        var p = await PickFileAsync(null);
        if (p != null) await ViewModel.SendFileCommand.ExecuteAsync(p);
    }

    async void OnPickVideo(object sender, RoutedEventArgs e)
    {
        var p = await PickFileAsync(new[] { ".mp4", ".mov", ".webm", ".mkv", ".avi" });
        if (p != null) await ViewModel.SendVideoCommand.ExecuteAsync(p);
    }

    async void OnSendViewOnce(object sender, RoutedEventArgs e)
    {
        // The view-once picker allows both image and video extensions, because one flow sends
        // either kind.
        var p = await PickFileAsync(new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".mp4", ".mov", ".webm", ".mkv", ".avi" });
        if (p != null) await ViewModel.SendViewOnceAsync(p);
    }

    // ---- 底栏扩展功能（名片/特效）----
    async void OnSendContact(object sender, RoutedEventArgs e)
    {
        var who = await Dialogs.PromptAsync(XamlRoot, Localization.Localize("cardTitle"), Localization.Localize("cardBody"),
                                            placeholder: Localization.Localize("cardPh"), okText: Localization.Localize("btnSend"));
        // Blank input or a cancelled prompt sends nothing; otherwise the entered contact is
        // trimmed before sending.
        if (!string.IsNullOrEmpty(who)) await ViewModel.SendContactCardAsync(who.Trim());
    }

    async void OnSendEffect(object sender, RoutedEventArgs e)
    {
        var pick = await Dialogs.FormAsync(XamlRoot, Localization.Localize("effectTitle"), Localization.Localize("effectBody"),
                                           Localization.Localize("effNone"), InputScopeNameValue.Default, f =>
        {
            // The combo box is added to the form and also stored in f.Tag; the chosen box is read
            // back below under key "_0".
            var box = new Microsoft.UI.Xaml.Controls.ComboBox();
            box.ItemsSource = new[] { Localization.Localize("effNone"), Localization.Localize("effHearts"), Localization.Localize("effFireworks") };
            box.SelectedIndex = 0;
            f.Children.Add(box);
            f.Tag = box;
            return System.Threading.Tasks.Task.CompletedTask;
        });
        // A null result means the dialog was cancelled.
        if (pick == null) return;
        var n = (pick["_0"] as Microsoft.UI.Xaml.Controls.ComboBox)?.SelectedIndex ?? 0;
        // Index 1 is hearts, 2 is fireworks, and anything else, including a missing box, is
        // "none".
        await ViewModel.SendSceneEffectAsync(n == 1 ? "hearts" : n == 2 ? "fireworks" : "none");
    }

    // ---- ③ 拉黑 / 解除拉黑 ----
    async void OnBlockClick(object sender, RoutedEventArgs e)
    {
        // One button toggles blocking, depending on whether the peer is blocked right now.
        if (ViewModel.PeerBlocked) await ViewModel.UnblockPeerCommand.ExecuteAsync(null);
        else                       await ViewModel.BlockPeerCommand.ExecuteAsync(null);
    }

    // ---- ④ 消息右键菜单（复制 / 撤回 / 删除）----
    void OnMessageRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The message comes from the DataContext of the element actually clicked, which sits
        // inside the bubble template.
        var m = (e.OriginalSource as FrameworkElement)?.DataContext as ChatMessage;
        if (m == null) return;
        // The target is kept for the menu item handlers, which run after the flyout closes.
        _menuTarget = m;
        if (_menuEditItem != null)
            _menuEditItem.Visibility = UiHelper.Vis(m.IsMine && !m.IsRevoked && m.Kind is "text" or "quote");
        // In a group, the owner or an admin may revoke anyone's message; everyone else may revoke
        // only their own.
        bool canRevoke = m.IsMine || (ViewModel.IsGroup && (_amGroupOwner || _amGroupAdmin));
        if (_menuRevokeItem != null) _menuRevokeItem.Visibility = UiHelper.Vis(canRevoke && !m.IsRevoked);
        // The flyout opens at the pointer position relative to the clicked element.
        _msgFlyout.ShowAt((FrameworkElement)e.OriginalSource,
            new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
            {
                Position = e.GetPosition((UIElement)e.OriginalSource),
                ShowMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowMode.Standard
            });
    }

    void OnMenuQuote(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        ViewModel.StartQuote(_menuTarget);
        DraftBox.Focus(FocusState.Programmatic);
    }

    void OnMenuCopy(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        // Revoked messages count as having no text, so the user gets the "nothing to copy" toast.
        var text = _menuTarget.IsRevoked ? "" : _menuTarget.Text;
        if (string.IsNullOrEmpty(text)) { ViewModel.Toast = Localization.Localize("noCopyText"); return; }
        var dp = new DataPackage();
        dp.SetText(text);
        Clipboard.SetContent(dp);
        ViewModel.Toast = Localization.Localize("copied");
    }

    // 编辑：把消息文本填入输入框
    void OnMenuEdit(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        ViewModel.StartEdit(_menuTarget);
        DraftBox.Focus(FocusState.Programmatic);
    }

    // 双击消息气泡 = 把它当引用（quote）回复（#9）
    void OnMessageDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        var m = (e.OriginalSource as FrameworkElement)?.DataContext as ChatMessage;
        if (m == null) return;
        // Double-tap is ignored in selection mode and on revoked messages.
        if (_selMode || m.IsRevoked) return;
        // When the text block allows selection, double-tap is left alone so the user can select a
        // word.
        if ((e.OriginalSource as Microsoft.UI.Xaml.Controls.TextBlock)?.IsTextSelectionEnabled == true) return;
        ViewModel.StartQuote(m);
        DraftBox.Focus(FocusState.Programmatic);
    }

    // 点引用框内文本 = 跳转到被引用消息并高亮（#9）。引用框只在引用气泡里有，点按一定来自引用那条。
    void OnQuoteTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        var m = (sender as FrameworkElement)?.DataContext as ChatMessage;
        if (m == null) return;
        // Handled stops the tap from also reaching the enclosing bubble's own tap handlers.
        e.Handled = true;
        var id = ViewModel.QuotedMsgIdOf(m);
        // Only messages already in the loaded Messages list can be jumped to; otherwise the user
        // gets a "not loaded" toast.
        var target = string.IsNullOrEmpty(id) ? null : ViewModel.Messages.FirstOrDefault(x => x.ClientMsgId == id);
        if (target == null) { ViewModel.Toast = Localization.Localize("msgNotLoaded"); return; }
        // The jump is started without being awaited, so the tap handler returns at once.
        _ = JumpToMessageAsync(target);
    }

    async Task JumpToMessageAsync(ChatMessage target)
    {
        // ScrollIntoView does not realise the item's container at once, so the loop below polls
        // for it.
        MsgList.ScrollIntoView(target, Microsoft.UI.Xaml.Controls.ScrollIntoViewAlignment.Leading);  // 滚到目标气泡
        // 等滚动动画停下后找该项的容器，从容器拿真实尺寸（目标可能是视频等不定大小的卡片）
        for (int i = 0; i < 10; i++)
        {
            // It polls up to 10 times, 50 ms apart, for about half a second; if no container
            // appears, it stops without highlighting.
            if (MsgList.ContainerFromItem(target) is ListViewItem container) { FlashHighlight(container); return; }
            await Task.Delay(50);
        }
    }

    /// <summary>高亮容器大小的半透明色块，约 1 秒内从重变透明消失（不依赖模板，对任意消息都精准定位）。</summary>
    static void FlashHighlight(ListViewItem item)
    {
        // The accent colour comes from the EEAccentBrush resource, with a fixed fallback colour
        // when that resource is missing or not a solid brush.
        var c = (Microsoft.UI.Xaml.Application.Current.Resources["EEAccentBrush"] as SolidColorBrush)?.Color
                ?? Windows.UI.Color.FromArgb(255, 124, 92, 255);
        // The highlight uses the same colour at alpha 70, laid over the whole item background, so
        // it fits any message size.
        var brush = new SolidColorBrush(Windows.UI.Color.FromArgb(70, c.R, c.G, c.B));
        item.Background = brush;
        // The colour stays for 450 ms, then fades to alpha 0 over 650 ms, about 1.1 s in all.
        var anim = new Microsoft.UI.Xaml.Media.Animation.ColorAnimation
        {
            To = Windows.UI.Color.FromArgb(0, c.R, c.G, c.B),
            BeginTime = TimeSpan.FromMilliseconds(450),
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(650)),
            EnableDependentAnimation = true
        };
        // Animating a brush's Color is a dependent animation, which only runs because
        // EnableDependentAnimation is set.
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, brush);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "Color");
        var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        sb.Children.Add(anim);
        // When the fade ends the item is given a transparent brush so the animated one is not
        // kept.
        sb.Completed += (_, _) => item.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        sb.Begin();
    }

    async void OnMenuRevoke(object sender, RoutedEventArgs e)
    {
        // The revoke, delete, translate, report and star items all act on the message stored by
        // the right-tap and do nothing if none was stored.
        if (_menuTarget != null) await ViewModel.RevokeCommand.ExecuteAsync(_menuTarget);
    }

    async void OnMenuDelete(object sender, RoutedEventArgs e)
    {
        if (_menuTarget != null) await ViewModel.DeleteCommand.ExecuteAsync(_menuTarget);
    }

    async void OnMenuTranslate(object sender, RoutedEventArgs e)
    {
        if (_menuTarget != null) await ViewModel.TranslateCommand.ExecuteAsync(_menuTarget);
    }

    // ---- ⑩ 举报消息 ----
    async void OnMenuReport(object sender, RoutedEventArgs e)
    {
        if (_menuTarget != null) await ViewModel.ReportMessageAsync(_menuTarget);
    }

    // ---- ⑩ 收藏消息 ----
    async void OnMenuStar(object sender, RoutedEventArgs e)
    {
        if (_menuTarget != null) await ViewModel.StarCommand.ExecuteAsync(_menuTarget);
    }

    // ---- 文件选择（栏里的「图片」「文件」「视频」「阅后即焚」）----
    async Task<string?> PickFileAsync(string[]? exts)
    {
        // BeginPick and EndPick always come in pairs, because EndPick runs in finally even when
        // the picker throws or is cancelled.
        UiHelper.BeginPick();
        try
        {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary };
        // A null or empty extension list becomes "*", which allows any file type.
        if (exts == null || exts.Length == 0) picker.FileTypeFilter.Add("*");
        else foreach (var x in exts) picker.FileTypeFilter.Add(x);
        PickerWindow.TryInitializePicker(picker);
        var file = await picker.PickSingleFileAsync();
        // Cancelling gives a null file and so a null path.
        return file?.Path;
        }
        finally { UiHelper.EndPick(); }
    }

    // ---- 自定义 Bot（底栏 「/」）: the form a bot action asks for, opened from OnBotButtonClick (ChatPage.SummaryAndSearch.cs) ----
    async Task OpenBotFormAsync()
    {
        // The "emoticon-mgr" action opens the emoticon manager in place of the form.
        if (ViewModel.BotAction == "emoticon-mgr")
        {
            new EmoticonManagerPage(ViewModel).Show();
            return;
        }
        // The action id is copied before the dialog so the build callback and the result handling
        // below use the same value.
        var actId = ViewModel.BotAction;
        var ans = await Dialogs.FormAsync(XamlRoot, ViewModel.BotTitle, ViewModel.BotPrompt,
            Localization.Localize("btnSend"), InputScopeNameValue.Text,
            async f =>
            {
                // An action bot gets one box per parameter, read back below as "_i"; the insight text is added
                // only for a free-text bot with no action id.
                if (!string.IsNullOrEmpty(actId)) { foreach (var p in ViewModel.BotParams) f.Children.Add(new Microsoft.UI.Xaml.Controls.TextBox { Header = p }); return; }
                // A free-text bot shows a hint that starts as a loading text and is replaced when
                // the insight query completes.
                var insight = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = Localization.Localize("botInsightMagicLoading"),
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["EEThemeControlHoverMutedBrush"],
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    FontSize = 12,
                };
                f.Tag = insight;
                f.Children.Add(insight);
                var result = await ViewModel.RunBotAwareInsightAsync();
                // The insight result may arrive after an await, so the text is set through
                // RunOnUiThread.
                RunOnUiThread(() => insight.Text = result);
            });
        // A null answer means the form was cancelled.
        if (ans == null) return;
        // A free-text bot sends the text of the box returned under "_0", or an empty string when
        // it is missing.
        if (string.IsNullOrEmpty(actId))
            await ViewModel.SendBotAsync((ans["_0"] as Microsoft.UI.Xaml.Controls.TextBox)?.Text ?? "");
        else
        {
            var vals = new Dictionary<string, string>();
            // Parameter i is read from the TextBox returned under key "_i", in the order of
            // BotParams; missing boxes give empty values.
            for (var i = 0; i < ViewModel.BotParams.Length; i++)
                vals[ViewModel.BotParams[i]] = (ans[$"_{i}"] as Microsoft.UI.Xaml.Controls.TextBox)?.Text ?? "";
            // The last argument tells the ViewModel whether the action had any parameters.
            await ViewModel.SendBotAsync("", actId, vals, ViewModel.BotParams.Length > 0);
        }
    }

    // ---- 底栏扩展功能（静默发送/邀请链接/Bots/公开群）----
    async void OnSendSilent(object sender, RoutedEventArgs e) => await ViewModel.SendSilentAsync();

    async void OnGroupInviteLink(object sender, RoutedEventArgs e)
    {
        // The link dialog opens only when a non-empty link comes back.
        var link = await ViewModel.CreateGroupInviteLinkAsync();
        if (!string.IsNullOrEmpty(link))
            await Dialogs.ShowAsync(XamlRoot, Localization.Localize("createInviteLink"), link, Localization.Localize("btnClose"), 1);
    }

    async void OnGroupBots(object sender, RoutedEventArgs e)
    {
        // The group's bots, each with an add or remove button (BotsDialogContext).
        var me = _args?.Me; if (me == null || string.IsNullOrEmpty(ViewModel.GroupId)) return;
        List<BridgeApi.GroupBot> bots;
        try { bots = await BridgeApi.GroupBotsAsync(me.ImToken, me.UserId, ViewModel.GroupId); }
        catch (Exception ex) { ViewModel.Toast = Localization.FormatText("getBotsFailed", ex.Message); return; }
        // The context holds the panel, the bot list, the user and the page, and RebuildBotList
        // fills the panel before the dialog shows it.
        var p = new BotsDialogContext { panel = new StackPanel { Spacing = 8, Width = 360 }, bots = bots, Me = me, Page = this };
        p.RebuildBotList();
        await new ContentDialog { XamlRoot = XamlRoot, Title = Localization.Localize("groupBotsTitle"), Content = p.panel, CloseButtonText = Localization.Localize("close") }.ShowAsync();
    }

    async void OnGroupPublish(object sender, RoutedEventArgs e)
    {
        var me = _args?.Me; if (me == null || string.IsNullOrEmpty(ViewModel.GroupId)) return;
        try
        {
            var items = await RenteZo.Data.BridgeApi.DirectoryListAsync(me.ImToken, me.UserId, "");
            // Whether the group is already published is worked out from the directory listing
            // fetched with an empty query; the click then flips that state.
            bool on = items.Any(d => d.GroupID == ViewModel.GroupId);
            if (on) { await RenteZo.Data.BridgeApi.DirectoryUnpublishAsync(me.ImToken, me.UserId, ViewModel.GroupId); ViewModel.Toast = Localization.Localize("unpublishedGroup"); }
            else { await RenteZo.Data.BridgeApi.DirectoryPublishAsync(me.ImToken, me.UserId, ViewModel.GroupId, ""); ViewModel.Toast = Localization.Localize("publishedGroup"); }
        }
        catch (Exception ex) { ViewModel.Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    async void OnMenuPin(object sender, RoutedEventArgs e)
    {
        if (_menuTarget == null) return;
        // Pinning works only in a group; in a one-to-one chat the user gets a toast.
        if (string.IsNullOrEmpty(ViewModel.GroupId)) { ViewModel.Toast = Localization.Localize("onlyGroupPin"); return; }
        await ViewModel.PinMessageAsync(_menuTarget);
    }

    // 点按置顶条：收起/展开已置顶消息列表
    void OnPinnedBarTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if (PinnedPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
        {
            PinnedPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            PinnedCaret.Glyph = "\uE70D";   // ChevronDown
        }
        else
        {
            // The list is rebuilt each time the panel opens, so it shows the current pinned
            // messages.
            RebuildPinnedPanel();
            PinnedPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            PinnedCaret.Glyph = "\uE70E";   // ChevronUp
        }
    }
}
