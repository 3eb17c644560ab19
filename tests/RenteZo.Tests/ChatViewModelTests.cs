using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using RenteZo.Data;
using RenteZo.Im;
using RenteZo.ViewModels;
using Xunit;

namespace RenteZo.Tests;

/// <summary>ChatViewModel, part 1: the conversation itself, against the SDK stand-in.</summary>
public class ChatViewModelTests
{
    internal static Credentials Me(string uid) => new(uid, "token-" + uid, "", uid);

    /// <summary>Signs in as <paramref name="me"/> and opens the conversation with its first history page.</summary>
    internal static async Task<ChatViewModel> OpenAsync(string me, string peer, string? groupId = null)
    {
        await TestEnv.SignInAsync(me);
        var vm = new ChatViewModel(peer, Me(me), groupId, null);
        await vm.LoadHistoryCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>Two users who have both signed in once (the stand-in knows a user from then on).</summary>
    internal static async Task<(string a, string b)> PairAsync()
    {
        var b = await TestEnv.SignInAsync();
        return (await TestEnv.SignInAsync(), b);
    }

    internal static async Task SendAsync(ChatViewModel vm, string text)
    {
        vm.DraftText = text;
        await vm.SendCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Text_quote_and_edit_show_with_their_kind_and_come_back_from_history()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        await SendAsync(vm, "hello");
        var first = Assert.Single(vm.Messages);
        Assert.Equal(("text", "hello", 2, true), (first.Kind, first.Text, first.Status, first.IsMine));
        Assert.Equal("", vm.DraftText);

        vm.StartQuote(first);
        await SendAsync(vm, "reply");
        Assert.False(vm.HasQuote);
        Assert.Equal("quote", vm.Messages[1].Kind);
        Assert.Equal(first.ClientMsgId, vm.QuotedMsgIdOf(vm.Messages[1]));

        vm.StartEdit(first);
        Assert.Equal("hello", vm.DraftText);
        await SendAsync(vm, "hello again");
        Assert.False(vm.IsEditing);
        Assert.Equal(2, vm.Messages.Count);
        Assert.Equal(("hello again", true), (first.Text, first.IsEdited));

        using var peer = await OpenAsync(b, a);
        Assert.Equal(new[] { "hello again", "reply" }, peer.Messages.Select(m => m.Text));
        Assert.Equal(("quote", first.ClientMsgId), (peer.Messages[1].Kind, peer.Messages[1].QuotedId));
        Assert.True(peer.Messages[0].IsEdited);
        Assert.False(peer.Messages[0].IsMine);
    }

    [Fact]
    public Task A_message_of_this_conversation_arrives_live_on_the_ui_thread_and_others_do_not() => UiThread.RunAsync(async () =>
    {
        var (a, b) = await PairAsync();
        var gid = (string)(await IMService.Shared.CreateGroupAsync("g", [b]))["groupID"]!;
        var other = (string)(await IMService.Shared.CreateGroupAsync("other", [b]))["groupID"]!;
        using var vm = await OpenAsync(a, "", gid);
        Assert.True(vm.IsGroup);
        int ui = Environment.CurrentManagedThreadId, changedOn = 0;
        vm.Messages.CollectionChanged += (_, _) => changedOn = Environment.CurrentManagedThreadId;

        await TestEnv.SignInAsync(b);
        await IMService.Shared.SendMessageAsync(IMService.Shared.CreateTextMessage("elsewhere"), "", other, null);
        await IMService.Shared.SendMessageAsync(IMService.Shared.CreateTextMessage("hi from b"), "", gid, null);
        await UiThread.Until(() => vm.Messages.Count == 1);
        var m = vm.Messages[0];
        Assert.Equal(("hi from b", b, false), (m.Text, m.SenderId, m.IsMine));
        Assert.Equal(ui, changedOn);
    });

    [Fact]
    public async Task Revoke_and_delete_change_the_conversation_for_good()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        await SendAsync(vm, "one");
        await SendAsync(vm, "two");
        var (one, two) = (vm.Messages[0], vm.Messages[1]);
        await vm.RevokeCommand.ExecuteAsync(one);
        await vm.DeleteCommand.ExecuteAsync(two);
        Assert.True(one.IsRevoked);
        Assert.DoesNotContain(two, vm.Messages);

        using var again = await OpenAsync(a, b);
        var left = Assert.Single(again.Messages);
        Assert.Equal((one.ClientMsgId, true), (left.ClientMsgId, left.IsRevoked));
    }

    [Fact]
    public async Task A_reaction_shows_on_its_bubble_for_both_and_toggles()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        await SendAsync(vm, "react to me");
        var m = vm.Messages.Single();
        await vm.ReactCommand.ExecuteAsync(m.ClientMsgId + "|👍");
        Assert.Equal(("👍", 1, true), m.ReactionChips.Select(c => (c.Emoji, c.Count, c.Mine)).Single());
        Assert.Single(vm.Messages);

        using var peer = await OpenAsync(b, a);
        var seen = peer.Messages.Single();
        Assert.Equal(("👍", 1, false), seen.ReactionChips.Select(c => (c.Emoji, c.Count, c.Mine)).Single());
        await peer.SendReactionAsync(seen, "👍");
        Assert.Equal(2, seen.ReactionChips.Single().Count);
        await peer.SendReactionAsync(seen, "👍");
        Assert.Equal((1, false), (seen.ReactionChips.Single().Count, seen.ReactionChips.Single().Mine));
    }

    [Fact]
    public async Task History_pages_load_older_messages_in_order()
    {
        var (a, b) = await PairAsync();
        for (int i = 0; i < 35; i++)
            await IMService.Shared.SendMessageAsync(IMService.Shared.CreateTextMessage("m" + i), b, "", null);
        using var vm = await OpenAsync(a, b);
        Assert.Equal(Enumerable.Range(5, 30).Select(i => "m" + i), vm.Messages.Select(m => m.Text));
        await vm.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(Enumerable.Range(0, 35).Select(i => "m" + i), vm.Messages.Select(m => m.Text));
        vm.RecomputeDayLabels();
        Assert.True(vm.Messages[0].DayStart);
        Assert.False(vm.Messages[1].DayStart || vm.Messages[1].RunStart);
    }

    [Fact]
    public async Task A_saved_draft_is_restored_on_the_next_open()
    {
        var (a, b) = await PairAsync();
        using (var vm = await OpenAsync(a, b))
        {
            await SendAsync(vm, "sent");
            vm.DraftText = "not sent yet";
            await vm.SaveDraft();
        }
        using var again = await OpenAsync(a, b);
        Assert.Equal("not sent yet", again.DraftText);
    }

    /// <summary>A note to self: the stand-in delivers a typing notice to the signed-in user, so it comes back here.</summary>
    static async Task<(ChatViewModel vm, ConcurrentQueue<string> tips)> NoteToSelfAsync()
    {
        var a = await TestEnv.SignInAsync();
        var tips = new ConcurrentQueue<string>();
        IMService.Shared.Typing += (uid, tip) => { if (uid == a) tips.Enqueue(tip); };
        return (await OpenAsync(a, a), tips);
    }

    [Fact]
    public async Task Typing_is_signalled_by_what_is_typed_not_by_focus_on_a_restored_draft()
    {
        var (vm, tips) = await NoteToSelfAsync();
        using var _ = vm;
        vm.DraftText = "restored draft";
        vm.NotifyTyping(true);
        await Task.Delay(300);
        Assert.Empty(tips);
        vm.DraftText += " and more";
        await UiThread.Until(() => tips.Count == 1);
        vm.DraftText += "!";
        vm.NotifyTyping(false);
        await UiThread.Until(() => tips.Count == 2);
        Assert.Equal(new[] { "yes", "no" }, tips);
    }

    [Fact]
    public async Task A_timed_typing_signal_returns_at_once_and_stops_after_its_time()
    {
        var (vm, tips) = await NoteToSelfAsync();
        using var _ = vm;
        var clock = Stopwatch.StartNew();
        await vm.SendTypingSignalAsync(true, ttlSeconds: 1);
        Assert.True(clock.ElapsedMilliseconds < 900);
        Assert.Equal(new[] { "yes" }, tips);
        await UiThread.Until(() => tips.Count == 2);
        Assert.True(clock.ElapsedMilliseconds >= 1000);
        Assert.Equal("no", tips.Last());
    }

    [Fact]
    public async Task Slow_mode_holds_back_a_member_but_not_an_admin()
    {
        var (a, b) = await PairAsync();
        var gid = (string)(await IMService.Shared.CreateGroupAsync("slow", [b]))["groupID"]!;
        await IMService.Shared.SetGroupExAsync(gid, "{\"slowModeSec\":30}");
        using var owner = await OpenAsync(a, "", gid);
        owner.AmGroupAdmin = true;
        await SendAsync(owner, "one");
        await SendAsync(owner, "two");
        Assert.Equal(2, owner.Messages.Count);

        using var member = await OpenAsync(b, "", gid);
        await SendAsync(member, "three");
        await SendAsync(member, "four");
        Assert.Equal(new[] { "one", "two", "three" }, member.Messages.Select(m => m.Text));
        Assert.Equal("four", member.DraftText);
        Assert.Equal(Localization.FormatText("slowModeWait", 30), member.Toast);
    }

    [Fact]
    public async Task A_refused_send_leaves_a_failed_bubble_that_resends()
    {
        var (a, b) = await PairAsync();
        await TestEnv.SignInAsync(b);
        await IMService.Shared.AddBlackAsync(a);
        using var vm = await OpenAsync(a, b);
        await SendAsync(vm, "are you there");
        var failed = vm.Messages.Single();
        Assert.Equal(3, failed.Status);
        Assert.Equal(("are you there", failed), (failed.Retry!.Text, failed.Retry.Bubble));
        Assert.NotNull(vm.Toast);

        await TestEnv.SignInAsync(b);
        await IMService.Shared.RemoveBlackAsync(a);
        await TestEnv.SignInAsync(a);
        await vm.ResendAsync(failed);
        var sent = vm.Messages.Single();
        Assert.NotSame(failed, sent);
        Assert.Equal(("are you there", 2), (sent.Text, sent.Status));
    }
}
