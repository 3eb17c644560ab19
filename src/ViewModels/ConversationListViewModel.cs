/*
 * Maintains the conversation list in two collections: Items holds every conversation sorted pinned
 * first and then newest, and Shown mirrors the subset for the chosen folder. A full LoadAsync
 * drops conversations the SDK no longer lists and merges the rest, while change events merge only
 * what changed. Merge keeps the sort and ends in Refilter, which also recomputes the unread badge.
 * Actions on a conversation call the SDK and then reload the whole list. Dispose must be called to
 * unsubscribe from the shared service.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

/// <summary>
/// 会话列表：从 IMService 读取会话，按 置顶 → 最近时间 排序，随 SDK 的会话变化更新；按文件夹筛选。
/// </summary>
public sealed partial class ConversationListViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Null when the view model is built off a UI thread. Event handlers then run on the thread
    /// that raised the event.
    /// </summary>
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    /// <summary>Every conversation, sorted.</summary>
    public ObservableCollection<ConversationItem> Items { get; } = new();

    /// <summary>The conversations of the chosen folder, in the same order.</summary>
    public ObservableCollection<ConversationItem> Shown { get; } = new();

    /// <summary>0 folderAll, 1 folderUnread, 2 folderSingle, 3 folderGroup, 4 folderChannel, 5 folderArchived.</summary>
    [ObservableProperty] private int folder;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int unreadTotal;
    [ObservableProperty] private string toast = "";

    public bool HasUnread => UnreadTotal > 0;

    public ConversationListViewModel()
    {
        IMService.Shared.ConversationsChanged += OnConversationsChanged;
        IMService.Shared.ConnStateChanged += OnConnState;
    }

    public void Dispose()
    {
        IMService.Shared.ConversationsChanged -= OnConversationsChanged;
        IMService.Shared.ConnStateChanged -= OnConnState;
    }

    private void OnUi(Action a)
    {
        if (_ui != null) _ui.Post(_ => a(), null);
        else a();
    }

    /// <summary>
    /// Change events only update or add rows, so removals show up at the next full load.
    /// </summary>
    private void OnConversationsChanged(JsonArray changed) => OnUi(() => Merge(changed.OfType<JsonObject>()));

    /// <summary>The shell shows while a saved session still signs in: the list loads once the SDK is connected.</summary>
    private void OnConnState(ConnState s)
    {
        if (s == ConnState.Connected) OnUi(() => _ = LoadAsync());
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (IMService.Shared.State != ConnState.Connected) return;
        try
        {
            var all = (await IMService.Shared.GetAllConversationListAsync()).OfType<JsonObject>().ToList();
            var ids = all.Select(c => (string?)c["conversationID"]).ToHashSet();
            // Rows are removed before the merge so that the sort and filter Merge runs see only
            // current conversations. ToList copies the matches because Items changes during the
            // loop.
            foreach (var gone in Items.Where(i => !ids.Contains(i.ConversationId)).ToList()) Items.Remove(gone);
            Merge(all);
            // Runs after Merge so every group row exists. A failure here lands in the same Toast
            // after the list has already been updated.
            await LoadChannelFlagsAsync();
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    /// <summary>Channels are groups whose info ex says so; the conversation JSON does not carry it.</summary>
    private async Task LoadChannelFlagsAsync()
    {
        var groups = Items.Where(i => i.IsGroup).Select(i => i.GroupId).Distinct().ToList();
        if (groups.Count == 0) return;
        var infos = await IMService.Shared.GetGroupsInfoAsync(groups);
        var channels = infos.OfType<JsonObject>()
            .Where(g => (string?)g["ex"] is "rentezo:channel" or "klyro:channel")
            .Select(g => (string?)g["groupID"]).ToHashSet();
        // Flags are reset as well as set, so a group no longer marked drops its channel flag.
        // Refilter follows because folders 3 and 4 depend on IsChannel.
        foreach (var i in Items.Where(i => i.IsGroup)) i.IsChannel = channels.Contains(i.GroupId);
        Refilter();
    }

    /// <summary>Updates or adds the given conversations, then re-sorts and re-filters.</summary>
    private void Merge(IEnumerable<JsonObject> convs)
    {
        foreach (var c in convs)
        {
            var id = (string?)c["conversationID"] ?? "";
            if (id.Length == 0) continue;
            var item = Items.FirstOrDefault(i => i.ConversationId == id);
            if (item != null) item.Update(c);
            else Items.Add(new ConversationItem(c));
        }
        // OrderBy is stable, so rows with equal pin state and time keep their current order.
        var sorted = Items.OrderByDescending(i => i.IsPinned).ThenByDescending(i => i.LatestTime).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int at = Items.IndexOf(sorted[i]);
            if (at != i) Items.Move(at, i);
        }
        Refilter();
    }

    partial void OnFolderChanged(int value) => Refilter();

    /// <summary>
    /// Archived rows appear only in folder 5. Folder 0 and any value outside 1–5 show every
    /// unarchived row.
    /// </summary>
    private bool InFolder(ConversationItem c) => Folder switch
    {
        1 => !c.IsArchived && c.UnreadCount > 0,
        2 => !c.IsArchived && !c.IsGroup,
        3 => !c.IsArchived && c.IsGroup && !c.IsChannel,
        4 => !c.IsArchived && c.IsChannel,
        5 => c.IsArchived,
        _ => !c.IsArchived,
    };

    private void Refilter()
    {
        var want = Items.Where(InFolder).ToList();
        for (int i = Shown.Count - 1; i >= 0; i--)
            if (!want.Contains(Shown[i])) Shown.RemoveAt(i);
        // After the removals, each wanted row is inserted or moved to index i, so Shown ends up in
        // the same order as Items.
        for (int i = 0; i < want.Count; i++)
        {
            int at = Shown.IndexOf(want[i]);
            if (at < 0) Shown.Insert(i, want[i]);
            else if (at != i) Shown.Move(at, i);
        }
        // The badge counts every unmuted row, including archived ones and rows outside the current
        // folder.
        UnreadTotal = Items.Where(i => !i.IsMuted).Sum(i => i.UnreadCount);
    }

    public Task PinAsync(ConversationItem c, bool pinned) =>
        RunAsync(() => IMService.Shared.PinConversationAsync(c.ConversationId, pinned));

    public Task MuteAsync(ConversationItem c, bool muted) =>
        RunAsync(() => IMService.Shared.MuteConversationAsync(c.ConversationId, muted));

    public Task ArchiveAsync(ConversationItem c, bool archived) =>
        RunAsync(() => IMService.Shared.SetConversationAsync(c.ConversationId,
            new JsonObject { ["ex"] = archived ? ConversationItem.ArchivedEx : "" }));

    public Task MarkReadAsync(ConversationItem c) =>
        RunAsync(() => IMService.Shared.MarkConversationMessageAsReadAsync(c.ConversationId));

    /// <summary>Hides the conversation (messages kept) until a new message comes.</summary>
    public Task RemoveAsync(ConversationItem c) =>
        RunAsync(() => IMService.Shared.HideConversationAsync(c.ConversationId));

    /// <summary>Deletes the conversation and all its messages.</summary>
    public async Task DeleteAsync(ConversationItem c)
    {
        // LoadAsync already drops a conversation the SDK no longer lists. Removing c here also
        // covers a reload that returned early because the state was not Connected.
        if (await RunAsync(() => IMService.Shared.DeleteConversationAndMessagesAsync(c.ConversationId)))
        {
            Items.Remove(c);
            Refilter();
        }
    }

    /// <summary>Runs a change, then reloads the list so it shows what the SDK now holds.</summary>
    private async Task<bool> RunAsync(Func<Task> change)
    {
        try { await change(); }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); return false; }
        // The reload runs only after a successful change, and its own errors set Toast without
        // changing the true result.
        await LoadAsync();
        return true;
    }
}
