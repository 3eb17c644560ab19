/*
 * Drives the moments feed for the user saved in SessionStore: each command reads the session,
 * calls BridgeApi, then applies the result to the bound collections through OnUiAsync, so changes
 * happen on the thread that created the view model. Refresh replaces the list, LoadMore appends
 * older posts, and Like and Comment swap in the post the server returns. The _seen set persists
 * across refreshes so that new activity on the user's own posts can be counted. Failures become
 * Toast text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenteZo.Data;
using Post = RenteZo.Data.BridgeApi.MomentPost;

namespace RenteZo.ViewModels;

/// <summary>朋友圈：动态流（按 createdAt 翻页）、发布（图片先上传）、点赞、评论、删除；当前用户来自 SessionStore。</summary>
public sealed partial class MomentsViewModel : ObservableObject
{
    const int MaxImages = 9;

    /// <summary>
    /// Captured at construction; when it is null, OnUiAsync runs every action inline.
    /// </summary>
    readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    // Likes and comments by others on my posts already seen; ones not in here count as new on a refresh.
    readonly HashSet<string> _seen = new();
    /// <summary>
    /// False until the first refresh finishes; it gates IsEmpty and keeps the first feed's likes
    /// and comments from counting as new.
    /// </summary>
    bool _loaded;
    int _newCount;

    public ObservableCollection<MomentItem> Posts { get; } = new();
    public ObservableCollection<string> PendingImages { get; } = new();

    [ObservableProperty] private string draft = "";
    [ObservableProperty] private string toast = "";
    [ObservableProperty] private bool hasMore;
    [ObservableProperty] private bool hasNew;
    [ObservableProperty] private string newMsgText = "";

    /// <summary>Only after the first load, so the empty state never shows under the skeleton.</summary>
    public bool IsEmpty => _loaded && Posts.Count == 0;

    public bool HasPendingImages => PendingImages.Count > 0;

    public MomentsViewModel()
    {
        Posts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        PendingImages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPendingImages));
    }

    partial void OnHasNewChanged(bool value)
    {
        // Clearing the banner restarts the count, so the next report covers only what arrived
        // after.
        if (!value) _newCount = 0;
    }

    /// <summary>Runs on the thread that made the view model (inline when already there).</summary>
    private Task OnUiAsync(Action a)
    {
        if (_ui == null || SynchronizationContext.Current == _ui) { a(); return Task.CompletedTask; }
        // Continuations run asynchronously, so the awaiting command does not resume inside the
        // posted callback when SetResult is called.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // An exception from the action is handed to the awaiting command, whose catch turns it
        // into a Toast.
        _ui.Post(_ => { try { a(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); } }, null);
        return done.Task;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (SessionStore.Load() is not { } me) return;
        try
        {
            var (posts, more) = await BridgeApi.MomentsFeedAsync(me.ImToken, me.UserId);
            await OnUiAsync(() =>
            {
                Posts.Clear();
                foreach (var p in posts) Posts.Add(new MomentItem(p, me.UserId));
                HasMore = more;
                // count is false on the first load, so existing activity is only recorded as seen;
                // later refreshes report unseen likes and comments.
                MarkSeen(posts, me.UserId, count: _loaded);
                _loaded = true;
                // Raised explicitly because _loaded changing is not a collection change, and an
                // empty feed adds no items that would raise it.
                OnPropertyChanged(nameof(IsEmpty));
            });
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    /// <summary>The next page: posts older than the oldest one shown.</summary>
    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        if (SessionStore.Load() is not { } me) return;
        // With nothing shown there is no cursor, so a full refresh loads the first page instead.
        if (Posts.Count == 0) { await RefreshAsync(); return; }
        try
        {
            // The cursor is the smallest CreatedAt among the shown posts.
            var (posts, more) = await BridgeApi.MomentsFeedAsync(me.ImToken, me.UserId, Posts.Min(p => p.Post.CreatedAt));
            await OnUiAsync(() =>
            {
                // Posts already present by Id are skipped, so a page that overlaps the list adds
                // no duplicates.
                foreach (var p in posts.Where(p => Posts.All(x => x.Id != p.Id))) Posts.Add(new MomentItem(p, me.UserId));
                HasMore = more;
                MarkSeen(posts, me.UserId, count: false);
            });
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    private void MarkSeen(List<Post> posts, string me, bool count)
    {
        // Keys are post/like/user and post/comment/commentId, for others' activity on my posts;
        // Count(_seen.Add) counts only new keys. Example: likes from A and B, with A already seen,
        // give fresh = 1.
        var fresh = posts.Where(p => p.UserID == me)
            .SelectMany(p => p.Likes.Where(l => l.UserID != me).Select(l => p.Id + "/like/" + l.UserID)
                .Concat(p.Comments.Where(c => c.UserID != me).Select(c => p.Id + "/comment/" + c.Id)))
            .Count(_seen.Add);
        if (!count || fresh == 0) return;
        _newCount += fresh;
        NewMsgText = Localization.FormatText("momentsNewMsg", _newCount);
        HasNew = true;
    }

    /// <summary>Uploads each pending image, then posts Draft with their URLs.</summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        if (SessionStore.Load() is not { } me) return;
        var text = Draft.Trim();
        var paths = PendingImages.ToList();
        if (text.Length == 0 && paths.Count == 0) return;
        try
        {
            var urls = new List<string>();
            // Uploads run one after another under fresh GUID names that keep each file's
            // extension; any failure aborts the publish and leaves Draft and the images in place.
            foreach (var path in paths)
                urls.Add(await Net.UploadBytesAsync(await File.ReadAllBytesAsync(path),
                    Guid.NewGuid().ToString("N") + Path.GetExtension(path), me.ImToken, me.UserId));
            var post = await BridgeApi.MomentsCreateAsync(me.ImToken, me.UserId, text, urls);
            await OnUiAsync(() =>
            {
                Posts.Insert(0, new MomentItem(post, me.UserId));
                Draft = "";
                PendingImages.Clear();
                Toast = Localization.Localize("published");
            });
        }
        catch (Exception ex) { Toast = Localization.FormatText("publishFailed", ex.Message); }
    }

    /// <summary>Toggles my like; the post the server returns replaces the item.</summary>
    [RelayCommand]
    private async Task LikeAsync(string? postId)
    {
        if (SessionStore.Load() is not { } me || string.IsNullOrEmpty(postId)) return;
        try
        {
            var post = await BridgeApi.MomentsLikeAsync(me.ImToken, me.UserId, postId);
            await OnUiAsync(() => Replace(post, me.UserId));
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public async Task CommentAsync(string postId, string text)
    {
        if (SessionStore.Load() is not { } me) return;
        try
        {
            var post = await BridgeApi.MomentsCommentAsync(me.ImToken, me.UserId, postId, text);
            await OnUiAsync(() => Replace(post, me.UserId));
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    public async Task DeleteAsync(string postId)
    {
        if (SessionStore.Load() is not { } me) return;
        try
        {
            await BridgeApi.MomentsDeleteAsync(me.ImToken, me.UserId, postId);
            await OnUiAsync(() =>
            {
                // The post is removed only if it is still listed; the toast shows either way.
                if (Posts.FirstOrDefault(p => p.Id == postId) is { } item) Posts.Remove(item);
                Toast = Localization.Localize("deletedToast");
            });
        }
        catch (Exception ex) { Toast = Localization.FormatText("opFailed", ex.Message); }
    }

    private void Replace(Post post, string me)
    {
        var i = Posts.ToList().FindIndex(p => p.Id == post.Id);
        // The replacement keeps the user's Expanded state, so a like or comment does not collapse
        // the post.
        if (i >= 0) Posts[i] = new MomentItem(post, me) { Expanded = Posts[i].Expanded };
    }

    public void AddPendingImage(string path)
    {
        if (PendingImages.Contains(path)) return;
        if (PendingImages.Count >= MaxImages) { Toast = Localization.Localize("maxNineImages"); return; }
        PendingImages.Add(path);
    }

    public void RemovePendingImage(string path) => PendingImages.Remove(path);
}
