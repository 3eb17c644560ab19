using RenteZo.Data;
using RenteZo.ViewModels;
using Xunit;

namespace RenteZo.Tests;

/// <summary>MomentsViewModel against the bridge stand-in; the signed-in user is the saved session.</summary>
public class MomentsViewModelTests : IDisposable
{
    readonly Stubs.BridgeServer _server = BridgeEnv.Server;

    public void Dispose() => SessionStore.Clear();

    /// <summary>
    /// Signs up a new user and saves it as the session the view model acts for.
    /// </summary>
    static async Task<Credentials> SignInAsync(string nickname)
    {
        var me = await BridgeEnv.SignUpAsync(nickname);
        SessionStore.Save(me);
        return me;
    }

    /// <summary>Signs in, posts one moment through BridgeApi and opens a refreshed view model.</summary>
    static async Task<(string Id, MomentsViewModel Vm)> PostedAsync(string nickname, string content)
    {
        var me = await SignInAsync(nickname);
        var id = (await BridgeApi.MomentsCreateAsync(me.ImToken, me.UserId, content, [])).Id;
        var vm = new MomentsViewModel();
        await vm.RefreshCommand.ExecuteAsync(null);
        return (id, vm);
    }

    [Fact]
    public async Task Publish_uploads_two_images_and_puts_their_urls_on_the_new_post()
    {
        await SignInAsync("Pub");
        // Two temp files with different extensions and bytes, kept with their contents so they can
        // be compared after upload.
        var files = new[] { (".jpg", new byte[] { 1, 2, 3 }), (".png", new byte[] { 4, 5, 6, 7 }) }.Select(f =>
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + f.Item1);
            File.WriteAllBytes(path, f.Item2);
            return (path, f.Item2);
        }).ToList();
        var vm = new MomentsViewModel();
        foreach (var f in files) vm.AddPendingImage(f.path);
        vm.Draft = "trip";

        await vm.PublishCommand.ExecuteAsync(null);

        var post = vm.Posts[0];
        Assert.Equal("trip", post.Content);
        Assert.Equal(2, post.Images.Count);
        // Each image URL must serve back the bytes of the file added at the same position.
        for (int i = 0; i < 2; i++) Assert.Equal(files[i].Item2, await Net.DownloadBytesAsync(post.Images[i]));
        // Publishing clears the draft and the pending images and shows the published toast.
        Assert.Equal(("", false, Localization.Localize("published")), (vm.Draft, vm.HasPendingImages, vm.Toast));
    }

    [Fact]
    public async Task Like_then_unlike_replaces_the_item()
    {
        var (id, vm) = await PostedAsync("Liker", "like me");

        await vm.LikeCommand.ExecuteAsync(id);
        // The first like sets ILiked and lists the liker's nickname in LikeNames.
        var item = vm.Posts.Single(p => p.Id == id);
        Assert.True(item.ILiked);
        Assert.Equal("Liker", item.LikeNames);
        await vm.LikeCommand.ExecuteAsync(id);
        // The second like undoes it. The item is looked up again because it is replaced rather
        // than updated.
        Assert.False(vm.Posts.Single(p => p.Id == id).ILiked);
    }

    [Fact]
    public async Task Comment_shows_on_the_post()
    {
        var (id, vm) = await PostedAsync("Cm", "say something");

        await vm.CommentAsync(id, "hello");
        // The comment shows as the only one, under the commenter's nickname.
        var c = Assert.Single(vm.Posts.Single(p => p.Id == id).CommentItems);
        Assert.Equal(("Cm", "hello"), (c.Name, c.Text));
    }

    [Fact]
    public async Task LoadMore_appends_the_page_older_than_the_oldest_shown()
    {
        var me = await SignInAsync("Pg");
        var ids = new List<string>();
        // Inserting at 0 lists the ids newest first. PageSize + 2 posts leave two for the second
        // page.
        for (int i = 0; i < _server.PageSize + 2; i++)
            ids.Insert(0, (await BridgeApi.MomentsCreateAsync(me.ImToken, me.UserId, "p" + i, [])).Id);
        var vm = new MomentsViewModel();

        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(ids.Take(_server.PageSize), vm.Posts.Select(p => p.Id));
        Assert.True(vm.HasMore);
        await vm.LoadMoreCommand.ExecuteAsync(null);
        // After LoadMore the two older posts follow the first page, so all ids appear in order.
        Assert.Equal(ids, vm.Posts.Take(ids.Count).Select(p => p.Id));
    }

    [Fact]
    public async Task Deleting_my_post_removes_it()
    {
        var (id, vm) = await PostedAsync("Del", "oops");

        await vm.DeleteAsync(id);
        Assert.DoesNotContain(vm.Posts, p => p.Id == id);
        Assert.Equal(Localization.Localize("deletedToast"), vm.Toast);
    }

    [Fact]
    public async Task A_failed_call_shows_its_message_in_Toast()
    {
        // The post belongs to another user, so deleting it as Me fails. The server's message is
        // shown wrapped in opFailed and the post stays.
        var other = await BridgeEnv.SignUpAsync("Other");
        var id = (await BridgeApi.MomentsCreateAsync(other.ImToken, other.UserId, "not yours", [])).Id;
        await SignInAsync("Me");
        var vm = new MomentsViewModel();
        await vm.RefreshCommand.ExecuteAsync(null);

        await vm.DeleteAsync(id);
        Assert.Equal(Localization.FormatText("opFailed", "not your post"), vm.Toast);
        Assert.Contains(vm.Posts, p => p.Id == id);
    }

    [Fact]
    public async Task A_comment_by_someone_else_on_my_post_counts_as_new_on_refresh()
    {
        var (id, vm) = await PostedAsync("Owner", "mine");
        Assert.False(vm.HasNew);

        var friend = await BridgeEnv.SignUpAsync("Friend");
        await BridgeApi.MomentsCommentAsync(friend.ImToken, friend.UserId, id, "cool");
        await vm.CommentAsync(id, "thanks");   // my own comment is not news
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.HasNew);
        // Only the friend's comment counts, so the text reports one new message.
        Assert.Equal(Localization.FormatText("momentsNewMsg", 1), vm.NewMsgText);
    }

    [Fact]
    public void At_most_nine_pending_images()
    {
        var vm = new MomentsViewModel();
        // Ten paths are offered, but only nine are kept and the tenth raises the maxNineImages
        // toast.
        for (int i = 0; i < 10; i++) vm.AddPendingImage($"/tmp/{i}.jpg");
        Assert.Equal(9, vm.PendingImages.Count);
        Assert.Equal(Localization.Localize("maxNineImages"), vm.Toast);
    }
}
