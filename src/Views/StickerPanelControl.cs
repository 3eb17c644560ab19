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
    private static string Folder => Path.Combine(ApplicationDataCompat.LocalFolderPath, "stickers");

    /// <summary>The sticker files found by <see cref="EnsureCacheAsync"/>.</summary>
    public static IReadOnlyList<string> Cached => Cache;

    /// <summary>
    /// The sticker licence check. It needs the licence key the app is set up with; this build holds none and makes
    /// none, so the answer is NeedsSetup and the panel stays closed.
    /// </summary>
    public static Task<DrmResult> EnsureAllowedAsync() => Task.FromResult(DrmResult.NeedsSetup);

    /// <summary>Runs the licence check; when it does not allow stickers, the chat's toast says why and the answer is false.</summary>
    internal static async Task<bool> AllowedAsync(ChatViewModel chat)
    {
        // Only Blocked and NeedsSetup stop here. Any other result goes on.
        switch (await EnsureAllowedAsync())
        {
            case DrmResult.Blocked:
                chat.Toast = Localization.Localize("featureBlocked");
                return false;
            case DrmResult.NeedsSetup:
                chat.Toast = Localization.Localize("featureNeedsKeySetup");
                return false;
        }
        return true;
    }

    /// <summary>Reads the sticker folder once.</summary>
    public static Task EnsureCacheAsync()
    {
        if (Cache.Count == 0 && Directory.Exists(Folder))
            Cache.AddRange(Directory.EnumerateFiles(Folder)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".gif" or ".webp" or ".jpg" or ".jpeg")
                .OrderBy(f => f, StringComparer.Ordinal));
        return Task.CompletedTask;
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

/// <summary>The sticker manager a bot form's "emoticon-mgr" action opens: the sticker panel in its own window, behind the same licence check.</summary>
public sealed class EmoticonManagerPage : Page
{
    private readonly ChatViewModel _chat;

    public EmoticonManagerPage(ChatViewModel chat) => _chat = chat;

    /// <summary>Opens the page in its own window once the licence check allows it; otherwise the chat shows the check's answer.</summary>
    public async void Show()
    {
        if (!await StickerPanelControl.AllowedAsync(_chat)) return;
        await StickerPanelControl.EnsureCacheAsync();
        Content = new StickerPanelControl();
        new Window { Title = Localization.Localize("emoticonManager"), Content = this }.Activate();
    }
}
