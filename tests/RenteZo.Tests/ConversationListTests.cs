using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Xunit;

namespace RenteZo.Tests;

public class ConversationListTests
{
    static IMService Im => IMService.Shared;

    /// <summary>Sends a text; the pause keeps send times apart, so the order by time is the order of sending.</summary>
    static async Task SendAsync(string text, string to)
    {
        Assert.Equal(0, (await Im.SendMessageAsync(Im.CreateTextMessage(text), to, "", null)).code);
        await Task.Delay(5);
    }

    [Fact]
    public Task MessageSent_MovesConversationToTop_WithBriefAndUnread() => UiThread.RunAsync(async () =>
    {
        // Each SignInAsync without an argument signs the shared IM session in as a new user. Here
        // a receives, while b and a third user send to it.
        var a = await TestEnv.SignInAsync();
        await TestEnv.SignInAsync();
        var b = Im.UserId;
        await SendAsync("hello from b", a);
        await TestEnv.SignInAsync();
        await SendAsync("one", a);
        await SendAsync("two", a);

        await TestEnv.SignInAsync(a);
        using var vm = new ConversationListViewModel();
        await vm.LoadCommand.ExecuteAsync(null);
        string toB = Conversations.C2CPeer(b);
        // The third user's messages came later, so that conversation sorts above b's. Unread
        // counts are 2 there, and 1 + 2 = 3 in total.
        Assert.NotEqual(toB, vm.Items[0].ConversationId);
        Assert.Equal(("two", 2), (vm.Items[0].Brief, vm.Items[0].UnreadCount));
        Assert.Equal(3, vm.UnreadTotal);

        // This sends as a. The list updates from an event, so the test waits for it instead of
        // asserting at once.
        await SendAsync("back to b", b);
        await UiThread.Until(() => vm.Items[0].ConversationId == toB && vm.Items[0].Brief == "back to b");
        // a's own reply does not clear the message b sent earlier.
        Assert.Equal(1, vm.Items[0].UnreadCount);
        Assert.Equal(("two", 2), (vm.Items[1].Brief, vm.Items[1].UnreadCount));
        // With no folder chosen, every item is shown.
        Assert.Equal(vm.Items, vm.Shown);
    });

    [Fact]
    public Task DraftAndPinnedConversations_ShowSo() => UiThread.RunAsync(async () =>
    {
        var b = await TestEnv.SignInAsync();
        var c = await TestEnv.SignInAsync();
        await TestEnv.SignInAsync();
        await SendAsync("to c", c);
        await SendAsync("to b", b);
        using var vm = new ConversationListViewModel();
        await vm.LoadCommand.ExecuteAsync(null);
        var toB = vm.Items.Single(i => i.ConversationId == Conversations.C2CPeer(b));
        var toC = vm.Items.Single(i => i.ConversationId == Conversations.C2CPeer(c));

        // The draft is set through the IM service, not the view model, so the item only picks it
        // up after a callback.
        await Im.SetConversationDraftAsync(toC.ConversationId, "half a thought");
        await UiThread.Until(() => toC.DraftText == "half a thought");
        Assert.Equal(Localization.FormatText("draftPrefix", "half a thought"), toC.Brief);
        // toC was sent before toB, so the draft alone lifts it to the top.
        Assert.Same(toC, vm.Items[0]);

        // Pinning puts toB above toC even though toC has a draft.
        await vm.PinAsync(toB, true);
        Assert.True(toB.IsPinned);
        Assert.Same(toB, vm.Items[0]);
    });

    [Fact]
    public Task ArchivedConversation_LeavesAllForArchived() => UiThread.RunAsync(async () =>
    {
        var b = await TestEnv.SignInAsync();
        await TestEnv.SignInAsync();
        await SendAsync("to b", b);
        using var vm = new ConversationListViewModel();
        await vm.LoadCommand.ExecuteAsync(null);
        var toB = Assert.Single(vm.Shown);

        await vm.ArchiveAsync(toB, true);
        Assert.Empty(vm.Shown);
        vm.Folder = 5; // folderArchived
        Assert.Same(toB, Assert.Single(vm.Shown));
    });

    [Fact]
    public Task MarkedRead_ShowsNoUnread_Removed_LeavesUntilANewMessage() => UiThread.RunAsync(async () =>
    {
        var a = await TestEnv.SignInAsync();
        var b = await TestEnv.SignInAsync();
        await SendAsync("from b", a);
        var c = await TestEnv.SignInAsync();
        await SendAsync("from c", a);
        await TestEnv.SignInAsync(a);
        using var vm = new ConversationListViewModel();
        await vm.LoadCommand.ExecuteAsync(null);
        var toB = vm.Items.Single(i => i.ConversationId == Conversations.C2CPeer(b));
        var toC = vm.Items.Single(i => i.ConversationId == Conversations.C2CPeer(c));

        await vm.MarkReadAsync(toB);
        Assert.Equal(0, toB.UnreadCount);
        await vm.RemoveAsync(toC);
        Assert.DoesNotContain(toC, vm.Items);
        // b was marked read and c was removed, so nothing unread is left.
        Assert.Equal(0, vm.UnreadTotal);

        // This sends as a. A removed conversation comes back once a new message lands in it.
        await SendAsync("back to c", c);
        await UiThread.Until(() => vm.Items.Any(i => i.ConversationId == toC.ConversationId));
    });
}
