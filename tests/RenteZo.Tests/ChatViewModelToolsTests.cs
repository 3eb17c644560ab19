using RenteZo.Data;
using RenteZo.Im;
using Xunit;
using static RenteZo.Tests.ChatViewModelTests;

namespace RenteZo.Tests;

/// <summary>ChatViewModel, part 2: media, secret chat, view-once and the tools, against the SDK and bridge stand-ins.</summary>
public class ChatViewModelToolsTests
{
    public ChatViewModelToolsTests() => _ = BridgeEnv.Server;

    static string TempFile(string ext, int size)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task An_image_is_uploaded_and_arrives_as_an_image_bubble_with_its_url()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        var path = TempFile(".png", 3000);
        await vm.SendImageCommand.ExecuteAsync(path);
        var sent = vm.Messages.Single();
        Assert.Equal(("image", 2, null), (sent.Kind, sent.Status, sent.Progress));
        Assert.StartsWith(BridgeEnv.Server.BaseUrl, sent.MediaUrl);

        using var peer = await OpenAsync(b, a);
        var got = peer.Messages.Single();
        Assert.Equal(("image", sent.MediaUrl), (got.Kind, got.MediaUrl));
        Assert.Equal(File.ReadAllBytes(path), await Net.DownloadBytesAsync(got.MediaUrl));
    }

    [Fact]
    public async Task A_secret_message_decrypts_on_the_other_side_and_a_changed_key_is_flagged()
    {
        var (a, b) = await PairAsync();
        E2E.E2E.SetActiveUser(b);
        await E2E.E2E.EnsureKeysAsync(Me(b).ImToken, b);
        E2E.E2E.SetActiveUser(a);
        using var vm = await OpenAsync(a, b);
        vm.SecretMode = true;
        await SendAsync(vm, "top secret");
        var mine = vm.Messages.Single();
        Assert.Equal((true, "top secret"), (mine.IsSecret, mine.Text));

        E2E.E2E.SetActiveUser(b);
        using (var peer = await OpenAsync(b, a))
            Assert.Equal((true, "top secret"), (peer.Messages.Single().IsSecret, peer.Messages.Single().Text));
        await E2E.E2E.RotateKeysAsync(Me(b).ImToken, b);

        E2E.E2E.SetActiveUser(a);
        using var again = await OpenAsync(a, b);
        Assert.False(again.PeerKeyChanged);
        await again.ShowSafetyCodeCommand.ExecuteAsync(null);
        Assert.True(again.PeerKeyChanged);
        Assert.NotEmpty(again.SafetyCode);
        await again.AcceptNewKeysCommand.ExecuteAsync(null);
        Assert.False(again.PeerKeyChanged);
    }

    [Fact]
    public async Task A_poll_is_created_voted_and_closed_with_counts_on_its_bubble()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        await vm.CreatePollAsync("Lunch?", ["noodles", "rice"], false, false);
        var bubble = vm.Messages.Single();
        Assert.Equal(("poll", "Lunch?"), (bubble.Kind, bubble.Text));
        var voted = await vm.VotePollAsync(bubble.PollId, [1]);
        Assert.Equal(new[] { 0, 1 }, voted!.Counts);
        Assert.Same(voted, bubble.Poll);
        await BridgeApi.PollCloseAsync(Me(a).ImToken, a, bubble.PollId);
        await vm.GetPollAsync(bubble.PollId);
        Assert.Equal((true, 1), (bubble.Poll!.Closed, bubble.Poll.TotalVoters));
    }

    [Fact]
    public async Task A_view_once_message_burns_after_opening()
    {
        var (a, b) = await PairAsync();
        using (var vm = await OpenAsync(a, b))
            await vm.SendViewOnceAsync(TempFile(".jpg", 500));
        using var peer = await OpenAsync(b, a);
        var m = peer.Messages.Single();
        Assert.True(m.IsViewOnce && m.CanOpenAttach);
        Assert.Equal(0, await peer.CreateOrOpenViewOnceCountdownAsync(m)!);
        await peer.BurnViewOnceAsync(m);
        Assert.True(m.IsBurned);
        Assert.False(m.CanOpenAttach);
        Assert.Contains(BridgeEnv.Server.Burns, x => (string?)x["userID"] == b && (long?)x["seq"] == m.Seq);
        using var again = await OpenAsync(b, a);
        Assert.Empty(again.Messages);
    }

    [Fact]
    public async Task A_scheduled_message_is_listed_and_cancelled()
    {
        var (a, b) = await PairAsync();
        using var vm = await OpenAsync(a, b);
        var at = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        Assert.True(await vm.ScheduleAsync("later", at));
        var item = (await BridgeApi.ScheduleListAsync(vm.MyToken, a)).Single();
        Assert.Equal((b, "later", "pending"), (item.RecvID, item.Text, item.Status));
        await vm.CancelScheduleAsync(item.Id);
        Assert.Equal("cancelled", (await BridgeApi.ScheduleListAsync(vm.MyToken, a)).Single().Status);
    }

    [Fact]
    public async Task A_pin_in_a_channel_is_refused_and_the_channel_stays_a_channel()
    {
        var (a, b) = await PairAsync();
        var gid = (string)(await IMService.Shared.CreateGroupAsync("Harbor news", [b]))["groupID"]!;
        await IMService.Shared.SetGroupExAsync(gid, "rentezo:channel");
        using var vm = await OpenAsync(a, "", gid);
        await SendAsync(vm, "post");
        await vm.PinMessageAsync(vm.Messages.Single());
        Assert.Equal("rentezo:channel", (string?)(await IMService.Shared.GetGroupsInfoAsync([gid])).Single()!["ex"]);
        Assert.Equal(Localization.FormatText("pinFailed", Localization.Localize("onlyGroupPin")), vm.Toast);
    }

    [Fact]
    public async Task A_forwarded_message_lands_in_the_other_conversation()
    {
        var (a, b) = await PairAsync();
        var c = await TestEnv.SignInAsync();
        using var vm = await OpenAsync(a, b);
        await SendAsync(vm, "pass it on");
        Assert.True(await vm.ForwardAsync(vm.Messages.Single(), Conversations.C2CPeer(c), c));
        using var other = await OpenAsync(c, a);
        Assert.Equal(("pass it on", a), (other.Messages.Single().Text, other.Messages.Single().SenderId));
    }
}
