using RenteZo.Data;
using RenteZo.ViewModels;
using Xunit;

namespace RenteZo.Tests;

public class ContactsViewModelTests
{
    /// <summary>As <paramref name="userId"/>, reloads the lists.</summary>
    static async Task AsUserAsync(ContactsViewModel vm, string userId)
    {
        await TestEnv.SignInAsync(userId);
        await vm.RefreshCommand.ExecuteAsync(null);
    }

    [Fact]
    public Task FriendRequestAccepted_BothSeeTheFriend() => UiThread.RunAsync(async () =>
    {
        var a = await TestEnv.SignInAsync();
        var b = await TestEnv.SignInAsync();
        using var vm = new ContactsViewModel();
        await vm.AddFriendCommand.ExecuteAsync(a);
        Assert.Equal(Localization.Localize("friendReqSent"), vm.Toast);

        await AsUserAsync(vm, a);
        Assert.Contains(vm.Applications, x => x.UserId == b);
        await vm.AcceptCommand.ExecuteAsync(b);
        Assert.Contains(vm.Friends, f => f.UserId == b);
        Assert.DoesNotContain(vm.Applications, x => x.UserId == b);

        await AsUserAsync(vm, b);
        Assert.Contains(vm.Friends, f => f.UserId == a);
    });

    [Fact]
    public Task RefusedRequest_LeavesNoFriend() => UiThread.RunAsync(async () =>
    {
        var a = await TestEnv.SignInAsync();
        var b = await TestEnv.SignInAsync();
        using var vm = new ContactsViewModel();
        await vm.AddFriendCommand.ExecuteAsync(a);

        await AsUserAsync(vm, a);
        await vm.RefuseCommand.ExecuteAsync(b);
        Assert.Equal(Localization.Localize("friendReqRefused"), vm.Toast);
        Assert.DoesNotContain(vm.Applications, x => x.UserId == b);
        Assert.DoesNotContain(vm.Friends, f => f.UserId == b);

        await AsUserAsync(vm, b);
        Assert.DoesNotContain(vm.Friends, f => f.UserId == a);
    });

    [Fact]
    public Task GroupCreatedWithMembers_AppearsWithMemberText() => UiThread.RunAsync(async () =>
    {
        var b = await TestEnv.SignInAsync();
        var c = await TestEnv.SignInAsync();
        await TestEnv.SignInAsync();
        using var vm = new ContactsViewModel();
        var g = await vm.CreateGroupAsync("crew", [b, c]);

        Assert.NotNull(g);
        var shown = Assert.Single(vm.Groups, x => x.GroupId == g!.GroupId);
        Assert.Equal("crew", shown.Name);
        Assert.Equal(Localization.FormatText("membersCount", 3), shown.MemberText);
    });

    [Fact]
    public Task GroupFoundInDirectory_IsJoined() => UiThread.RunAsync(async () =>
    {
        _ = BridgeEnv.Server;
        var owner = await BridgeEnv.SignUpAsync("owner");
        var joiner = await BridgeEnv.SignUpAsync("joiner");
        var member = await TestEnv.SignInAsync();
        await TestEnv.SignInAsync(owner.UserId);
        using var vm = new ContactsViewModel();
        var g = await vm.CreateGroupAsync("open", [member]);
        var intro = "intro-" + Guid.NewGuid().ToString("N");
        await BridgeApi.DirectoryPublishAsync(owner.ImToken, owner.UserId, g!.GroupId, intro);

        await AsUserAsync(vm, joiner.UserId);
        var found = Assert.Single(await BridgeApi.DirectoryListAsync(joiner.ImToken, joiner.UserId, intro));
        Assert.True(await vm.JoinGroupAsync(found.GroupID));
        Assert.Contains(vm.Groups, x => x.GroupId == g.GroupId);
        Assert.Equal(Localization.Localize("joinedGroupToast"), vm.Toast);
    });
}
