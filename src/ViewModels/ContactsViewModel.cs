/*
 * Keeps the contacts screen's four lists (friends, joined groups, pending friend requests
 * received, search results) in step with IMService. The constructor subscribes to the service's
 * change and connection events, and Dispose must unsubscribe them, because the shared service
 * would otherwise keep this view model alive. Each event reloads one list through OnUi on the
 * captured UI context, with errors swallowed. Commands report their failures through Toast.
 * Actions on friends and groups go through RunAsync and then reload the lists they change.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.ViewModels;

/// <summary>通讯录：好友、已加入的群、收到的好友申请、按 ID 搜索用户；随 IMService 的好友 / 群变化刷新。</summary>
public sealed partial class ContactsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Captured when the view model is built. It is null when that thread has no synchronization
    /// context, and reloads then run on the thread that raised the event.
    /// </summary>
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public ObservableCollection<FriendItem> Friends { get; } = new();
    public ObservableCollection<GroupEntry> Groups { get; } = new();
    public ObservableCollection<FriendAppItem> Applications { get; } = new();
    public ObservableCollection<FriendItem> SearchResults { get; } = new();

    [ObservableProperty] private string toast = "";
    [ObservableProperty] private string searchKeyword = "";

    public ContactsViewModel()
    {
        IMService.Shared.FriendsChanged += OnFriendsChanged;
        IMService.Shared.FriendApplicationsChanged += OnApplicationsChanged;
        IMService.Shared.GroupsChanged += OnGroupsChanged;
        IMService.Shared.ConnStateChanged += OnConnState;
    }

    public void Dispose()
    {
        IMService.Shared.FriendsChanged -= OnFriendsChanged;
        IMService.Shared.FriendApplicationsChanged -= OnApplicationsChanged;
        IMService.Shared.GroupsChanged -= OnGroupsChanged;
        IMService.Shared.ConnStateChanged -= OnConnState;
    }

    // SDK events come from its threads; the lists are reloaded on the thread that made the view model.
    private void OnUi(Func<Task> reload)
    {
        // The reload task is discarded, so Quiet must catch its errors, and a failed event-driven
        // reload sets no Toast.
        if (_ui != null) _ui.Post(_ => _ = Quiet(reload), null);
        else _ = Quiet(reload);
    }

    private static async Task Quiet(Func<Task> reload)
    {
        try { await reload(); } catch { }
    }

    private void OnFriendsChanged(JsonObject _) => OnUi(LoadFriendsAsync);
    private void OnApplicationsChanged(JsonObject _) => OnUi(LoadApplicationsAsync);
    private void OnGroupsChanged(JsonObject _) => OnUi(LoadGroupsAsync);

    /// <summary>Contacts may open while a saved session still signs in: the lists load once the SDK is connected.</summary>
    private void OnConnState(ConnState s)
    {
        // Reloads all three lists each time the state becomes Connected, including after a
        // reconnect.
        if (s == ConnState.Connected) OnUi(RefreshAsync);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Without a connection nothing loads and no Toast is set, so the lists keep their old
        // contents.
        if (IMService.Shared.State != ConnState.Connected) return;
        try
        {
            await LoadFriendsAsync();
            await LoadGroupsAsync();
            await LoadApplicationsAsync();
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    private async Task LoadFriendsAsync() =>
        Fill(Friends, (await IMService.Shared.GetFriendListAsync()).OfType<JsonObject>().Select(FriendItem.FromJson));

    private async Task LoadGroupsAsync() =>
        Fill(Groups, (await IMService.Shared.GetJoinedGroupsAsync()).OfType<JsonObject>().Select(GroupEntry.FromJson));

    /// <summary>Only requests still waiting for an answer (handleResult 0).</summary>
    private async Task LoadApplicationsAsync() =>
        Fill(Applications, (await IMService.Shared.GetFriendApplicationListAsRecipientAsync()).OfType<JsonObject>()
            .Where(a => ((int?)a["handleResult"] ?? 0) == 0).Select(FriendAppItem.FromJson));

    /// <summary>
    /// Replaces the whole list with a Clear followed by one Add per item, so bound views see a
    /// reset and then single inserts rather than a diff.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> list, IEnumerable<T> items)
    {
        list.Clear();
        foreach (var i in items) list.Add(i);
    }

    /// <summary>Finds a user by ID.</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        // The trimmed keyword is used as one user ID. Results are cleared first, so an empty
        // keyword also empties the list.
        var id = SearchKeyword.Trim();
        SearchResults.Clear();
        if (id.Length == 0) return;
        try
        {
            // Entries whose JSON carries neither friendUserID nor userID come back with an empty
            // UserId and are dropped.
            foreach (var u in (await IMService.Shared.GetUsersInfoAsync(new[] { id })).OfType<JsonObject>()
                         .Select(FriendItem.FromJson).Where(u => u.UserId.Length > 0))
                SearchResults.Add(u);
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    [RelayCommand]
    private Task AddFriendAsync(string? userId) => RunAsync(async () =>
    {
        await IMService.Shared.AddFriendAsync(userId ?? "", Localization.Localize("friendReqMsg"));
        Toast = Localization.Localize("friendReqSent");
    });

    [RelayCommand]
    private Task AcceptAsync(string? userId) => RunAsync(async () =>
    {
        await IMService.Shared.AcceptFriendApplicationAsync(userId ?? "");
        Toast = Localization.Localize("friendReqAccepted");
        // Requests reload first so the accepted one leaves the pending list, and then friends
        // reload so the new friend appears.
        await LoadApplicationsAsync();
        await LoadFriendsAsync();
    });

    [RelayCommand]
    private Task RefuseAsync(string? userId) => RunAsync(async () =>
    {
        await IMService.Shared.RefuseFriendApplicationAsync(userId ?? "");
        Toast = Localization.Localize("friendReqRefused");
        await LoadApplicationsAsync();
    });

    public Task DeleteFriendAsync(string userId) => RunAsync(async () =>
    {
        await IMService.Shared.DeleteFriendAsync(userId);
        Toast = Localization.Localize("friendDeleted");
        await LoadFriendsAsync();
    });

    /// <summary>Creates a group with the user as owner; null (and the error in Toast) when it fails.</summary>
    public async Task<GroupEntry?> CreateGroupAsync(string name, List<string> memberIds)
    {
        try
        {
            // The returned entry comes from the create reply itself, not from the reloaded Groups
            // list.
            var g = GroupEntry.FromJson(await IMService.Shared.CreateGroupAsync(name, memberIds));
            await LoadGroupsAsync();
            return g;
        }
        catch (Exception ex)
        {
            Toast = Localization.FormatText("createGroupFailed", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Joins a group (also one found in the directory). A group that asks for approval is not in the
    /// joined list yet, so the request counts as sent.
    /// </summary>
    public async Task<bool> JoinGroupAsync(string groupId) => await RunAsync(async () =>
    {
        await IMService.Shared.JoinGroupAsync(groupId);
        await LoadGroupsAsync();
        // Joining an open group puts its ID in the reloaded Groups and gives joinedGroupToast. A
        // group awaiting approval is absent and gives joinRequestSent.
        Toast = Localization.Localize(Groups.Any(g => g.GroupId == groupId) ? "joinedGroupToast" : "joinRequestSent");
    });

    private async Task<bool> RunAsync(Func<Task> job)
    {
        // Returns true when the job completed, and false after putting its error in Toast. A Toast
        // set inside the job is replaced by the error message if a later step throws.
        try { await job(); return true; }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); return false; }
    }
}
