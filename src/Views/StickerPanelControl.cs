using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RenteZo.Data;
using RenteZo.ViewModels;

namespace RenteZo.Views;

/// <summary>
/// The sticker panel: the sticker images kept in the app's "stickers" folder; a click sends one as an image in the open chat.
/// Stickers are a licensed feature, gated by <see cref="EnsureAllowedAsync"/>.
/// </summary>
public sealed class StickerPanelControl : GridView
{
    public enum DrmResult { Allowed, Blocked, NeedsSetup }

    private static readonly List<string> Cache = new();
    internal static string Folder => Path.Combine(ApplicationDataCompat.LocalFolderPath, "stickers");

    /// <summary>The sticker files found by <see cref="EnsureCacheAsync"/>.</summary>
    public static IReadOnlyList<string> Cached => Cache;

    /// <summary>
    /// The sticker licence check. It needs the licence key the app is set up with; this build holds none and makes
    /// none, so the answer is NeedsSetup and the panel stays closed.
    /// </summary>
    public static Task<DrmResult> EnsureAllowedAsync() => Task.FromResult(DrmResult.NeedsSetup);

    /// <summary>Reads the sticker folder once; <see cref="ReloadCache"/> reads it again after a change.</summary>
    public static Task EnsureCacheAsync()
    {
        if (Cache.Count == 0) ReloadCache();
        return Task.CompletedTask;
    }

    internal static void ReloadCache()
    {
        Cache.Clear();
        if (!Directory.Exists(Folder)) return;
        Cache.AddRange(Directory.EnumerateFiles(Folder)
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".gif" or ".webp" or ".jpg" or ".jpeg")
            .OrderBy(f => f, StringComparer.Ordinal));
    }

    public StickerPanelControl()
    {
        SelectionMode = ListViewSelectionMode.None;
        IsItemClickEnabled = true;
        MaxWidth = 360;
        MaxHeight = 300;
        foreach (var file in Cached)
            Items.Add(new Image { Source = UiHelper.Img(file), Width = 72, Height = 72, Margin = new Thickness(4), Tag = file });
        ItemClick += async (_, e) =>
        {
            // The flyout is not inside the page, so the open chat is found from the window's root.
            if (e.ClickedItem is Image { Tag: string file } && FindChat(XamlRoot?.Content) is { } chat)
                await chat.ViewModel.SendImageAsync(file);
        };
    }

    private static ChatPage? FindChat(DependencyObject? node)
    {
        if (node is null or ChatPage) return node as ChatPage;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (FindChat(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        return null;
    }
}

/// <summary>Manages the sticker folder: add an image, remove one, or send one (as an image) in the chat it was opened from.</summary>
public sealed class EmoticonManagerPage : Page
{
    private readonly ChatViewModel _chat;
    private readonly GridView _grid = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };

    public EmoticonManagerPage(ChatViewModel chat)
    {
        _chat = chat;
        var add = new Button { Content = Localization.Localize("emoticonAdd") };
        add.Click += async (_, _) => await AddAsync();
        _grid.ItemClick += async (_, e) => { if (e.ClickedItem is Image { Tag: string file }) await _chat.SendImageAsync(file); };
        Content = new StackPanel { Spacing = 10, Padding = new Thickness(16), Children = { add, new ScrollViewer { Content = _grid } } };
        Render();
    }

    /// <summary>Opens the page in its own window.</summary>
    public void Show()
    {
        var w = new Window { Title = Localization.Localize("emoticonManager"), Content = this };
        w.Activate();
    }

    private void Render()
    {
        StickerPanelControl.ReloadCache();
        _grid.Items.Clear();
        foreach (var file in StickerPanelControl.Cached)
        {
            var img = new Image { Source = UiHelper.Img(file), Width = 72, Height = 72, Margin = new Thickness(4), Tag = file };
            var remove = new MenuFlyoutItem { Text = Localization.Localize("delete") };
            remove.Click += (_, _) => { try { File.Delete(file); } catch { } Render(); };
            img.ContextFlyout = new MenuFlyout { Items = { remove } };
            _grid.Items.Add(img);
        }
    }

    private async Task AddAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        foreach (var ext in new[] { ".png", ".gif", ".webp", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(ext);
        Ee2Tunnel.TryInitializePicker(picker);
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        Directory.CreateDirectory(StickerPanelControl.Folder);
        File.Copy(file.Path, Path.Combine(StickerPanelControl.Folder, Guid.NewGuid().ToString("N") + Path.GetExtension(file.Path)));
        Render();
    }
}
