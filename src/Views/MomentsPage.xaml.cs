/*
 * Code-behind for a timeline page that shows a shimmering skeleton until the first refresh
 * finishes, then lets the user like, comment, delete, compose and open media. The constructor
 * recolors theme brushes, starts the shimmer and hooks Loaded. On Loaded, the cover identity loads
 * alongside an awaited refresh, and the skeleton is hidden once that refresh returns. Most
 * handlers read a post id from a control's Tag or DataContext, show a dialog when one is needed,
 * and then call the view model. The only state shared across handlers is the shimmer storyboard,
 * which HideSkeleton uses so that it runs once.
 */
using System.IO;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Storage.Pickers;
using System.Text.Json.Nodes;
using WinRT.Interop;

namespace RenteZo.Views;

public sealed partial class MomentsPage : Page
{
    /// <summary>
    /// Created with the page and never replaced, so every handler and binding works against the
    /// same instance.
    /// </summary>
    public MomentsViewModel ViewModel { get; } = new();

    /// <summary>
    /// Non-null only between StartSkeleton and the first HideSkeleton; HideSkeleton clears it,
    /// which turns later calls into no-ops.
    /// </summary>
    private Storyboard? _skelAnim;

    public MomentsPage()
    {
        InitializeComponent();
        // Both calls read page Resources, so they must come after InitializeComponent has loaded
        // the XAML.
        ApplyWcDarkPalette();
        StartSkeleton();

        // The Moments timeline is mounted with its skeleton shimmering over
        // still-empty lists, then it reveals once the first refresh settles.
        // Identity comes from the saved session + the live self profile.
        Loaded += async (_, _) =>
        {
            // Not awaited, so the cover can fill in while the refresh is still running; failures
            // from the profile call are swallowed inside the method.
            _ = LoadCoverIdentityAsync();
            await ViewModel.RefreshCommand.ExecuteAsync(null);
            // Loaded can fire again if the page is re-added to the tree; by then _skelAnim is null
            // and this call returns at once.
            HideSkeleton();
        };
    }

    private void ApplyWcDarkPalette()
    {
        // The light theme keeps the colors declared in XAML. In dark mode the shared brushes are
        // changed in place, so every element using them picks up the new color.
        if (!ThemeService.IsDark) return;

        if (Resources["WcBlueBrush"] is Microsoft.UI.Xaml.Media.SolidColorBrush accent)
            accent.Color = Windows.UI.Color.FromArgb(255, 125, 144, 192);

        if (Resources["WcSocialBrush"] is Microsoft.UI.Xaml.Media.SolidColorBrush social)
            social.Color = Windows.UI.Color.FromArgb(255, 30, 30, 30);

        if (Resources["WcPageBrush"] is Microsoft.UI.Xaml.Media.SolidColorBrush pageBrush)
            pageBrush.Color = Windows.UI.Color.FromArgb(255, 17, 17, 21);

        if (Resources["WcHairlineBrush"] is Microsoft.UI.Xaml.Media.SolidColorBrush hairline)
            hairline.Color = Windows.UI.Color.FromArgb(0x1E, 255, 255, 255);
    }

    /// <summary>
    /// Fills the cover in two stages: the stored session nickname first, then the live profile if
    /// the call succeeds.
    /// </summary>
    private async Task LoadCoverIdentityAsync()
    {
        var session = SessionStore.Load();
        // With no saved session the cover keeps whatever the XAML shows, and the live profile is
        // never requested.
        if (session is null) return;

        // Session nickname shows instantly.
        SetCoverIdentity(session.Nickname ?? "", "");

        // Then the live self profile replaces it.
        try
        {
            var info = await IMService.Shared.GetSelfUserInfoAsync();
            // A missing key or null result gives an empty string, and SetCoverIdentity treats that
            // as "leave unchanged".
            var nick = (string?)info?["nickname"] ?? "";
            var face = (string?)info?["faceURL"] ?? "";
            // Cover controls are updated through the dispatcher so they are only touched on the UI
            // thread; the result of TryEnqueue is ignored.
            DispatcherQueue.TryEnqueue(() => SetCoverIdentity(nick, face));
        }
        catch { /* keep the session identity */ }
    }

    private void SetCoverIdentity(string nick, string face)
    {
        // Empty values are skipped, so an empty live nickname does not erase the session one. For
        // example, "mo" gives the name "mo" and the initial "M", taken from the first UTF-16
        // character.
        if (nick.Length > 0)
        {
            CoverName.Text = nick;
            CoverAvatarInitial.Text = nick[..1].ToUpperInvariant();
        }
        if (face.Length > 0) CoverAvatarImg.Source = UiHelper.Img(face);
    }

    /// <summary>
    /// Dismiss any open flyout before acting on a post, so a popup anchored
    /// inside the list's data templates never outlives the action it started.
    /// </summary>
    private void CloseOpenFlyouts()
    {
        try
        {
            // Closes every popup open under this page's XamlRoot, not only flyouts belonging to
            // the tapped post.
            foreach (var popup in
                     Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot))
                popup.IsOpen = false;
        }
        catch { /* probe only — never let dismissal break an action */ }
    }

    /// <summary>
    /// async void, because event handlers must return void; the dialog is shown only when the
    /// sender's DataContext is a MomentItem.
    /// </summary>
    private async void OnAvatarTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Member profile sheet for the tapped post's author, from the post identity.
        if (sender is FrameworkElement fe && fe.DataContext is MomentItem item)
            await UserProfileDialog.ShowAsync(XamlRoot, item.Post.UserID, item.Nickname, item.Post.FaceURL);
    }

    private void OnToggleExpand(object sender, RoutedEventArgs e)
    {
        // Flips the expanded state of the post whose template raised the event; any other
        // DataContext is ignored.
        if ((sender as FrameworkElement)?.DataContext is MomentItem item)
            item.Expanded = !item.Expanded;
    }

    private void StartSkeleton()
    {
        // Animated highlight sweep over the skeleton placeholders.
        if (Resources["SkelBrush"] is not Microsoft.UI.Xaml.Media.LinearGradientBrush brush)
            return;
        // Dark mode skeleton highlight.
        if (ThemeService.IsDark && brush.GradientStops.Count >= 3)
        {
            brush.GradientStops[0].Color = Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
            brush.GradientStops[1].Color = Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF);
            brush.GradientStops[2].Color = Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
        }
        // The returned storyboard is kept so HideSkeleton can stop it later; if SkelBrush is
        // missing, no animation starts and HideSkeleton does nothing.
        _skelAnim = Effects.StartShimmer(brush);
    }

    private void HideSkeleton()
    {
        if (_skelAnim is null) return;
        // The skeleton fades and collapses as a whole while the real
        // timeline takes its place.
        Effects.FadeOutCollapse(MomentsSkeleton, 180);
        // Stopped after the fade starts, so the shimmer keeps moving while the placeholders fade
        // out.
        _skelAnim.Stop();
        _skelAnim = null;
    }

    private void OnPostImageOpened(object sender, RoutedEventArgs e)
    {
        // Freshly loaded media settles in.
        if (sender is UIElement img) Effects.SlideFadeIn(img, 0f, 260);
    }

    private void OnDismissNewBar(object sender, RoutedEventArgs e) => ViewModel.HasNew = false;

    private async void OnOpenCompose(object sender, RoutedEventArgs e)
    {
        // In WinUI 3 a ContentDialog needs a XamlRoot before ShowAsync; it is set on every open.
        ComposeDialog.XamlRoot = XamlRoot;
        await ComposeDialog.ShowAsync();
    }

    private void OnPublishClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Kick off the publish; the dialog closes as usual.
        _ = ViewModel.PublishCommand.ExecuteAsync(null);
    }

    private async void OnLike(object sender, RoutedEventArgs e)
    {
        CloseOpenFlyouts();
        // The button's Tag carries the post id; a missing or non-string Tag does nothing.
        if ((sender as Button)?.Tag is string id)
            await ViewModel.LikeCommand.ExecuteAsync(id);
    }

    private async void OnComment(object sender, RoutedEventArgs e)
    {
        CloseOpenFlyouts();
        if ((sender as Button)?.Tag is string id)
            await ShowCommentDialogAsync(id, "");
    }

    private async void OnCommentRowTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Tap a comment row to reply to that commenter on the same post.
        // Walks up to the owning MomentItem for the post id.
        if ((sender as FrameworkElement)?.DataContext is not MomentCommentItem c) return;
        // Walks up the visual tree from the comment row until it finds an ancestor whose
        // DataContext is the owning post.
        DependencyObject? p = sender as DependencyObject;
        MomentItem? item = null;
        while (p is not null && item is null)
        {
            if (p is FrameworkElement fe && fe.DataContext is MomentItem m) item = m;
            p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(p);
        }
        if (item is null) return;
        // Prefills the reply text as the localized prefix, a space, the commenter's name and a
        // full-width colon.
        await ShowCommentDialogAsync(item.Id, $"{Localization.Localize("replyPrefix")} {c.Name}：");
    }

    private async Task ShowCommentDialogAsync(string postId, string prefill)
    {
        var box = new TextBox
        {
            PlaceholderText = Localization.Localize("writeComment"),
            Text = prefill,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxLength = 500
        };
        // Puts the caret after the prefill so typing continues the reply.
        if (prefill.Length > 0) box.SelectionStart = prefill.Length;

        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("comment"),
            Content = box,
            PrimaryButtonText = Localization.Localize("postComment"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary)
            return;
        var text = (box.Text ?? "").Trim();
        // If the text, once trimmed, still equals the trimmed prefill, the user added nothing
        // after the reply prefix, so no comment is posted. For example, "prefix Name：" on its own
        // is dropped.
        if (text.Length == 0 || text == prefill.Trim())
            return;
        await ViewModel.CommentAsync(postId, text);
    }

    private async void OnDeletePost(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // The post id comes from the tapped element's Tag.
        if ((sender as FrameworkElement)?.Tag is not string id) return;

        // Close is the default button, so pressing Enter cancels instead of deleting.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Localization.Localize("deletePostTitle"),
            Content = Localization.Localize("deletePostBody"),
            PrimaryButtonText = Localization.Localize("delete"),
            CloseButtonText = Localization.Localize("cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        var result = await confirm.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        await ViewModel.DeleteAsync(id);
    }

    private async void OnPickImages(object sender, RoutedEventArgs e)
    {
        // WinUI 3 desktop: plain FileOpenPicker doesn't know which
        // window to attach to — initialize with the main HWND first.
        var picker = new FileOpenPicker();
        // Ties the picker to the main window's handle; a desktop picker needs an owner window.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));

        // Video extensions are allowed too, and every chosen file goes through the same
        // pending-image list.
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".mp4", ".mov", ".webm", ".mkv", ".m4v" })
            picker.FileTypeFilter.Add(ext);

        // Cancelling returns an empty list, so the loop adds nothing.
        var files = await picker.PickMultipleFilesAsync();
        foreach (var f in files)
            ViewModel.AddPendingImage(f.Path);
    }

    private void OnRemovePendingImage(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is string path)
            ViewModel.RemovePendingImage(path);
    }

    private async void OnPostImageTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Tap a moment photo/video → open it. Video in an inline
        // MediaPlayerElement; photo in a zoom-pan viewer. Video-like URLs
        // are played rather than handed to a bitmap decoder.
        if ((sender as FrameworkElement)?.Tag is not string url || string.IsNullOrEmpty(url)) return;
        // Video-like URLs go to a media player instead of a bitmap decoder.
        if (UiHelper.IsVideoUrl(url))
        {
            var player = new Microsoft.UI.Xaml.Controls.MediaPlayerElement
            {
                AreTransportControlsEnabled = true,
                AutoPlay = true,
                MaxWidth = 900,
                MaxHeight = 560,
                Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(url, UriKind.RelativeOrAbsolute))
            };

            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Content = player,
                CloseButtonText = Localization.Localize("close")
            };
            await dlg.ShowAsync();
            // After the dialog closes, playback is paused and the source released so audio does
            // not keep playing; any error here is ignored.
            try { player.MediaPlayer?.Pause(); player.Source = null; }
            catch { /* ignore */ }
        }
        else
        {
            // Photos open in a zoomable ScrollViewer with the image scaled uniformly inside size
            // caps.
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
                {
                    ZoomMode = Microsoft.UI.Xaml.Controls.ZoomMode.Enabled,
                    MaxHeight = 640,
                    Content = new Microsoft.UI.Xaml.Controls.Image
                    {
                        Source = new BitmapImage(new Uri(url)),
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                        MaxWidth = 900,
                        MaxHeight = 620
                    }
                },
                CloseButtonText = Localization.Localize("close")
            };
            await dlg.ShowAsync();
        }
    }
}
