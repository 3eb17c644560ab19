using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RenteZo.Data;
using Windows.Media.Playback;
using Windows.System;

namespace RenteZo.Views;

/// <summary>An image in its own window, zoomable; with several images Left/Right step through them; given a save action,
/// a save button hands it the shown image.</summary>
public sealed class ImageViewerWindow : Window
{
    private readonly IReadOnlyList<string> _sources;
    private int _index;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public ImageViewerWindow(string source, Func<string, System.Threading.Tasks.Task>? save = null) : this(new[] { source }, 0, save) { }

    public ImageViewerWindow(IReadOnlyList<string> sources, int index, Func<string, System.Threading.Tasks.Task>? save = null)
    {
        _sources = sources;
        _index = Math.Clamp(index, 0, sources.Count - 1);
        Title = Localization.Localize("image");
        var scroll = new ScrollViewer
        {
            Content = _image, ZoomMode = ZoomMode.Enabled, MinZoomFactor = 0.5f, MaxZoomFactor = 8,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var root = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Black), Children = { scroll } };
        if (save != null)
        {
            var saveBtn = new Button { Content = Localization.Localize("save"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12) };
            saveBtn.Click += async (_, _) => await save(_sources[_index]);
            root.Children.Add(saveBtn);
        }
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape) Close();
            else if (e.Key == VirtualKey.Left && _index > 0) { _index--; Show(); }
            else if (e.Key == VirtualKey.Right && _index < _sources.Count - 1) { _index++; Show(); }
        };
        Content = root;
        Show();
    }

    private void Show() => _image.Source = new BitmapImage(new Uri(_sources[_index], UriKind.RelativeOrAbsolute));
}

/// <summary>A video in its own window with transport controls; closing the window stops and releases the player.</summary>
public sealed class VideoPlayerWindow : Window
{
    public VideoPlayerWindow(MediaPlayer player)
    {
        Title = Localization.Localize("video");
        var element = new MediaPlayerElement { AreTransportControlsEnabled = true };
        element.SetMediaPlayer(player);
        Content = element;
        player.Play();
        Closed += (_, _) => { player.Pause(); player.Dispose(); };
    }
}

/// <summary>
/// The view-once countdown: how long until the opened message disappears, ticking each second; at zero it raises
/// CountdownExpired and closes. An untimed message (0) shows no number; the view-once dialog (ChatPage.PollAndViewOnce.cs) burns it.
/// </summary>
public sealed class ViewOnceCountdownWindow : Window
{
    private readonly TextBlock _title = new() { FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _number = new() { FontSize = 44, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _prompt = new() { FontSize = 13, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private int _left;
    private string _days = "", _hours = "", _minutes = "";

    public event Action? CountdownExpired;

    /// <param name="left">Seconds until the message disappears; 0 (or null) for an untimed one.</param>
    public ViewOnceCountdownWindow(int? left)
    {
        _left = Math.Max(0, left ?? 0);
        var untimed = _left == 0;
        _number.Visibility = untimed ? Visibility.Collapsed : Visibility.Visible;
        Content = new StackPanel { Spacing = 10, Padding = new Thickness(28), VerticalAlignment = VerticalAlignment.Center, Children = { _title, _number, _prompt } };
        AppWindow.Resize(new Windows.Graphics.SizeInt32(360, 260));
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) =>
        {
            _left = Math.Max(0, _left - 1);
            Render();
            if (_left > 0) return;
            _timer.Stop();
            CountdownExpired?.Invoke();
            Close();
        };
        Closed += (_, _) => _timer.Stop();
        if (!untimed) _timer.Start();
        Render();
    }

    public string TitleText { get => _title.Text; set { _title.Text = value; Title = value; } }
    public string PromptText { get => _prompt.Text; set => _prompt.Text = value; }
    public string DaysUnitText { get => _days; set { _days = value; Render(); } }
    public string HoursUnitText { get => _hours; set { _hours = value; Render(); } }
    public string MinutesUnitText { get => _minutes; set { _minutes = value; Render(); } }

    private void Render()
    {
        // The largest whole unit left: days from a day on, hours from an hour on, else minutes (at least 1).
        _number.Text = _left >= 86400 ? Fmt(_days, _left / 86400)
            : _left >= 3600 ? Fmt(_hours, _left / 3600)
            : Fmt(_minutes, Math.Max(1, (_left + 59) / 60));
    }

    // A unit text with a {0} placeholder is formatted; a bare unit is put after the number.
    private static string Fmt(string unit, int n) => unit.Contains("{0}") ? string.Format(unit, n) : n + " " + unit;
}
