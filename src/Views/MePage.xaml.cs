/*
 * Builds the profile page from the saved session and the IM service. The constructor sets the
 * appearance, language and auto-start controls from the current settings while _quiet suppresses
 * their change handlers, and Loaded fills in the ID, nickname, avatar and privacy switches. Each
 * handler reads SessionStore, calls IMService or BridgeApi, and reports through the toast bar; the
 * blacklist and starred lists are built in code from Row. Deleting the account and signing out
 * both end in SignOutAsync, which clears the session before returning to the login page.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using RenteZo.Data;
using RenteZo.Im;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RenteZo.Views;

/// <summary>「我」：资料、二维码、外观与语言、开机自启、隐私、黑名单、收藏、检查更新、退出登录与注销。</summary>
public sealed partial class MePage : Page
{
    /// <summary>
    /// A position in this array is the SelectedIndex of ThemeChoice, both when reading the
    /// selection and when setting it.
    /// </summary>
    static readonly string[] ThemeModes = { "system", "light", "dark" };
    static readonly string[] Langs = { Localization.LangEn, Localization.LangZh, Localization.LangZhHk };

    // Set while the page itself moves a control, so the change is not taken for the user's.
    private bool _quiet = true;

    public MePage()
    {
        InitializeComponent();
        // An unknown mode makes IndexOf return -1, which Math.Max turns into the first entry.
        ThemeChoice.SelectedIndex = Math.Max(0, Array.IndexOf(ThemeModes, ThemeService.Mode));
        LangBox.SelectedIndex = Math.Max(0, Array.IndexOf(Langs, Localization.Lang));
        AutoStartSwitch.IsOn = Startup.IsEnabled();
        // Handlers start reacting only from here, after the initial values are set.
        _quiet = false;
        // Runs on every Loaded, so returning to the page fetches the profile again.
        Loaded += async (_, _) => await LoadProfileAsync();
    }

    private void Toast(string text)
    {
        ToastBar.Message = text;
        ToastBar.IsOpen = true;
    }

    private async Task LoadProfileAsync()
    {
        // The locally saved values show first; the server's values replace them when the fetch
        // succeeds.
        if (SessionStore.Load() is not { } s) return;
        IdText.Text = s.UserId;
        NicknameBox.Text = s.Nickname;
        Avatar.DisplayName = s.Nickname;
        try
        {
            var info = await IMService.Shared.GetSelfUserInfoAsync();
            // An empty or missing server nickname keeps the one from the session.
            if ((string?)info?["nickname"] is { Length: > 0 } nick) { NicknameBox.Text = nick; Avatar.DisplayName = nick; }
            Avatar.ProfilePicture = UiHelper.Img((string?)info?["faceURL"]);
        }
        catch { }
        // An empty patch changes nothing and returns what the server holds, so the switches show it.
        try { ShowPrivacy(await BridgeApi.PrivacySetAsync(s.ImToken, s.UserId, new())); }
        catch { }
    }

    private void ShowPrivacy(BridgeApi.Privacy p)
    {
        // Setting IsOn raises Toggled; _quiet keeps OnPrivacyToggled from sending these values
        // back.
        _quiet = true;
        ShowOnlineSwitch.IsOn = p.ShowOnline;
        ShowAvatarSwitch.IsOn = p.ShowAvatar;
        ShowPhoneSwitch.IsOn = p.ShowPhone;
        _quiet = false;
    }

    private async void OnSaveNickname(object sender, RoutedEventArgs e)
    {
        var nick = NicknameBox.Text.Trim();
        // An empty nickname is not sent.
        if (nick.Length == 0 || SessionStore.Load() is not { } s) return;
        try
        {
            await IMService.Shared.SetSelfInfoAsync(nick, null);
            // The session copy is updated too, so its nickname stays in step with the server.
            SessionStore.Save(s with { Nickname = nick });
            Avatar.DisplayName = nick;
            Toast(Localization.Localize("saved"));
        }
        catch (Exception ex) { Toast(Localization.FormatText("saveFailed", ex.Message)); }
    }

    private async void OnChangeAvatar(object sender, RoutedEventArgs e)
    {
        if (SessionStore.Load() is not { } s) return;
        var picker = new FileOpenPicker();
        // The picker needs the main window's handle before it can show in a desktop app.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" }) picker.FileTypeFilter.Add(ext);
        var file = await picker.PickSingleFileAsync();
        // Cancelling the picker returns null and changes nothing.
        if (file is null) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // The upload name is the current Unix time in milliseconds plus the file's extension.
            var url = await Net.UploadBytesAsync(bytes, $"avatar_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}{Path.GetExtension(file.Path)}", s.ImToken, s.UserId);
            await IMService.Shared.SetSelfInfoAsync(null, url);
            Avatar.ProfilePicture = UiHelper.Img(url);
            Toast(Localization.Localize("avatarUpdated"));
        }
        catch (Exception ex) { Toast(Localization.FormatText("avatarUpdateFailed", ex.Message)); }
    }

    private void OnCopyId(object sender, RoutedEventArgs e)
    {
        var pkg = new DataPackage();
        pkg.SetText(IdText.Text);
        Clipboard.SetContent(pkg);
        Toast(Localization.Localize("copied"));
    }

    private async void OnShowQr(object sender, RoutedEventArgs e)
    {
        if (IdText.Text.Length == 0) return;
        var body = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // The QR image is loaded from the URL that BridgeApi builds for the ID.
        body.Children.Add(new Image { Width = 220, Height = 220, Source = new BitmapImage(new Uri(BridgeApi.QrUrl(IdText.Text))) });
        body.Children.Add(new TextBlock { Text = Localization.Localize("qrScanHint"), Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("myQr"),
            Content = body,
            CloseButtonText = Localization.Localize("close"),
        }.ShowAsync();
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips while quiet, on a cleared selection, or when the choice is already the active
        // mode.
        if (!_quiet && ThemeChoice.SelectedIndex >= 0 && ThemeModes[ThemeChoice.SelectedIndex] != ThemeService.Mode)
            ThemeService.Apply(ThemeModes[ThemeChoice.SelectedIndex]);
    }

    /// <summary>The texts are read once per page, so the new language shows after a restart.</summary>
    private void OnLangChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_quiet || LangBox.SelectedIndex < 0 || Langs[LangBox.SelectedIndex] == Localization.Lang) return;
        Localization.Apply(Langs[LangBox.SelectedIndex], true);
        Toast(Localization.Localize("languageHint"));
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        // SetEnabled's result is read as success; while quiet it is not called at all.
        if (_quiet || Startup.SetEnabled(AutoStartSwitch.IsOn)) return;
        // The registry write failed: show the state that holds.
        _quiet = true;
        // The switch is reset to what Startup reports, under _quiet so that this change is not
        // handled again.
        AutoStartSwitch.IsOn = Startup.IsEnabled();
        _quiet = false;
    }

    private async void OnPrivacyToggled(object sender, RoutedEventArgs e)
    {
        // Each privacy switch's Tag names the setting it controls, so one handler serves all of
        // them.
        if (_quiet || sender is not ToggleSwitch { Tag: string key } sw || SessionStore.Load() is not { } s) return;
        try
        {
            // Only the toggled key is sent; the server's full reply redraws every switch.
            ShowPrivacy(await BridgeApi.PrivacySetAsync(s.ImToken, s.UserId, new Dictionary<string, bool> { [key] = sw.IsOn }));
        }
        catch (Exception ex)
        {
            _quiet = true;
            // On failure the switch flips back under _quiet, so the revert is not sent.
            sw.IsOn = !sw.IsOn;
            Toast(Localization.FormatText("privacyFailed", ex.Message));
        }
        finally { _quiet = false; }
    }

    private async void OnBlacklist(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 6, Width = 360 };
        try
        {
            // Entries that are not JSON objects are skipped; a missing blockUserID becomes an
            // empty id.
            foreach (var b in (await IMService.Shared.GetBlackListAsync()).OfType<JsonObject>())
            {
                var uid = (string?)b["blockUserID"] ?? "";
                // An empty nickname falls back to the user ID as the row title.
                var name = (string?)b["nickname"] is { Length: > 0 } n ? n : uid;
                var remove = new Button { Content = Localization.Localize("remove") };
                var row = Row(name, uid, remove);
                remove.Click += async (_, _) =>
                {
                    // The row is removed only after the server removal succeeds; a failure leaves
                    // it in place and shows a toast.
                    try { await IMService.Shared.RemoveBlackAsync(uid); panel.Children.Remove(row); }
                    catch (Exception ex) { Toast(Localization.FormatText("opFailed", ex.Message)); }
                };
                panel.Children.Add(row);
            }
        }
        catch (Exception ex) { Toast(Localization.FormatText("opFailed", ex.Message)); return; }
        // An empty list shows a hint instead of a blank dialog.
        if (panel.Children.Count == 0)
            panel.Children.Add(new TextBlock { Text = Localization.Localize("noBlockedUsers"), Opacity = 0.6 });
        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("blacklistTitle"),
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            CloseButtonText = Localization.Localize("close"),
        }.ShowAsync();
    }

    private async void OnLoadStars(object sender, RoutedEventArgs e)
    {
        if (SessionStore.Load() is not { } s) return;
        List<BridgeApi.StarItem> stars;
        // After a failed fetch the previous list stays, since the panel is cleared only once the
        // fetch succeeds.
        try { stars = await BridgeApi.StarListAsync(s.ImToken, s.UserId); }
        catch (Exception ex) { Toast(Localization.FormatText("opFailed", ex.Message)); return; }
        StarsPanel.Children.Clear();
        foreach (var star in stars)
        {
            var unstar = new Button { Content = new FontIcon { Glyph = "\uE735", FontSize = 14 } };
            ToolTipService.SetToolTip(unstar, Localization.Localize("unstarTooltip"));
            // The title is the message snapshot; the line under it holds the sender and the
            // formatted send time.
            var row = Row(star.Snapshot, star.SenderNickname + " · " + UiHelper.TimeSmart((long)star.SendTime), unstar);
            unstar.Click += async (_, _) =>
            {
                // Each button captures its own star and row, so it removes exactly that entry.
                try { await BridgeApi.StarRemoveAsync(s.ImToken, s.UserId, star.ClientMsgID); StarsPanel.Children.Remove(row); }
                catch (Exception ex) { Toast(Localization.FormatText("opFailed", ex.Message)); }
            };
            StarsPanel.Children.Add(row);
        }
        if (stars.Count == 0)
            StarsPanel.Children.Add(new TextBlock { Text = Localization.Localize("noStarsHint"), Opacity = 0.6 });
    }

    /// <summary>A list row: a title, a smaller line under it and a button on the right.</summary>
    private static Grid Row(string title, string sub, Button action)
    {
        // Column 0 stretches to fit the text; column 1 sizes to the button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Opacity = 0.6 });
        Grid.SetColumn(action, 1);
        action.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        row.Children.Add(action);
        return row;
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // A toast appears only when the check returns false.
        if (!await App.MainWindowInstance.CheckUpdateAsync()) Toast(Localization.Localize("upToDate"));
    }

    private async void OnSignOut(object sender, RoutedEventArgs e) => await SignOutAsync();

    private async void OnDeleteAccount(object sender, RoutedEventArgs e)
    {
        if (SessionStore.Load() is not { } s) return;
        // Close is the default button, so pressing Enter cancels the deletion.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("deleteAccountTitle"),
            Content = Localization.Localize("deleteAccountBody"),
            PrimaryButtonText = Localization.Localize("deleteAccountConfirm"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // A failed server deletion keeps the user signed in and stops here.
        try { await BridgeApi.DeleteAccountAsync(s.ImToken, s.UserId); }
        catch (Exception ex) { Toast(Localization.FormatText("deleteAccountFailed", ex.Message)); return; }
        await SignOutAsync();
    }

    /// <summary>Signs out of the IM SDK, forgets the session and returns to the login page.</summary>
    private static async Task SignOutAsync()
    {
        // A logout failure is ignored so that the local session is still cleared.
        try { await IMService.Shared.LogoutAsync(); } catch { }
        SessionStore.Clear();
        App.MainWindowInstance.NavigateToLogin();
    }
}
