/*
 * Runs the bridge client calls end to end, over loopback, against the one BridgeServer that
 * BridgeEnv starts for the whole test process. Each test signs up fresh accounts with unique
 * e-mails, calls BridgeApi, Net or UpdateChecker, and checks the replies against values read from
 * or set on the server. Data from other tests stays on the shared server, so the assertions look
 * only at this test's own posts, groups and ids. The tests that change server settings (Manifest,
 * SignPartsAtInitiate, MinPartSize) put them back in a finally block.
 */
using System.Text.Json.Nodes;
using RenteZo.Data;
using Xunit;

namespace RenteZo.Tests;

/// <summary>The bridge jobs through BridgeApi, Net and UpdateChecker against the stand-in on loopback.</summary>
public class BridgeTests
{
    /// <summary>
    /// Reading BridgeEnv.Server starts the server on first use and sets the three RENTEZO_* URL
    /// variables, so this initializer makes sure that happens before any call in a test.
    /// </summary>
    readonly Stubs.BridgeServer _server = BridgeEnv.Server;

    [Fact]
    public async Task Email_register_then_sign_in_gives_the_same_account()
    {
        var email = BridgeEnv.NewEmail();
        Assert.Equal(600, await BridgeApi.EmailSendCodeAsync(email, "register"));
        // LastCode returns the code the server recorded for this address, so no mailbox is read.
        // The ! holds because the send-code call above just issued a code.
        var reg = await BridgeApi.EmailRegisterAsync(email, _server.LastCode(email)!, BridgeEnv.Md5("pw123456"), "Ann");
        Assert.NotEqual("", reg.UserId);

        // The test expects sign-in to reach the same account even with a leading space and an
        // upper-case address. The tuple compare checks the id, both tokens and LoggedIn in one
        // assertion.
        var login = await BridgeApi.EmailLoginAsync(" " + email.ToUpperInvariant(), BridgeEnv.Md5("pw123456"));
        Assert.Equal((reg.UserId, reg.ImToken, reg.ChatToken, true), (login.UserId, login.ImToken, login.ChatToken, login.LoggedIn));
    }

    [Fact]
    public async Task Moments_post_like_comment_delete_and_page_by_before()
    {
        var me = await BridgeEnv.SignUpAsync("Mo");
        var ids = new List<string>();
        // PageSize + 2 posts make a second page. For example, with PageSize 20, the 22 posts give
        // a first page of 20 with more set to true, and a second page that starts with the 2
        // oldest posts.
        for (int i = 0; i < _server.PageSize + 2; i++)
            ids.Add((await BridgeApi.MomentsCreateAsync(me.ImToken, me.UserId, "post " + i, [])).Id);
        ids.Reverse();   // newest first

        var (page1, more) = await BridgeApi.MomentsFeedAsync(me.ImToken, me.UserId);
        Assert.True(more);
        Assert.Equal(ids.Take(_server.PageSize), page1.Select(p => p.Id));
        // The CreatedAt of the last item on page one is the before cursor. Take(2) checks only
        // this test's two remaining posts and ignores anything older.
        var (page2, _) = await BridgeApi.MomentsFeedAsync(me.ImToken, me.UserId, page1[^1].CreatedAt);
        Assert.Equal(ids.Skip(_server.PageSize), page2.Take(2).Select(p => p.Id));

        var liked = await BridgeApi.MomentsLikeAsync(me.ImToken, me.UserId, ids[0]);
        Assert.Equal("Mo", Assert.Single(liked.Likes).Nickname);
        // A second like from the same user removes the like, so Likes goes from one entry back to
        // none.
        Assert.Empty((await BridgeApi.MomentsLikeAsync(me.ImToken, me.UserId, ids[0])).Likes);
        var commented = await BridgeApi.MomentsCommentAsync(me.ImToken, me.UserId, ids[0], "nice");
        Assert.Equal("nice", Assert.Single(commented.Comments).Text);

        await BridgeApi.MomentsDeleteAsync(me.ImToken, me.UserId, ids[0]);
        // After the delete, the first feed page no longer holds the post.
        Assert.DoesNotContain(ids[0], (await BridgeApi.MomentsFeedAsync(me.ImToken, me.UserId)).Posts.Select(p => p.Id));
    }

    [Fact]
    public async Task Poll_create_vote_and_close()
    {
        var a = await BridgeEnv.SignUpAsync("Pa");
        var b = await BridgeEnv.SignUpAsync("Pb");
        var id = await BridgeApi.PollCreateAsync(a.ImToken, a.UserId, "Lunch?", ["rice", "noodles", "soup"], multi: true);
        // Worked tally: a votes for options 0 and 2 and b votes for 2. That gives counts [1, 0, 2]
        // from two voters, and MyVote is the vote of b, the caller.
        await BridgeApi.PollVoteAsync(a.ImToken, a.UserId, id, [0, 2]);
        var poll = await BridgeApi.PollVoteAsync(b.ImToken, b.UserId, id, [2]);
        Assert.Equal([1, 0, 2], poll.Counts);
        Assert.Equal(2, poll.TotalVoters);
        Assert.Equal([2], poll.MyVote);

        await BridgeApi.PollCloseAsync(a.ImToken, a.UserId, id);
        Assert.True((await BridgeApi.PollGetAsync(b.ImToken, b.UserId, id)).Closed);
        // Once the owner closes the poll, a vote from anyone fails with ApiException.
        await Assert.ThrowsAsync<Net.ApiException>(() => BridgeApi.PollVoteAsync(b.ImToken, b.UserId, id, [1]));
    }

    [Fact]
    public async Task Star_add_list_remove()
    {
        var me = await BridgeEnv.SignUpAsync("St");
        // The star is sent as a loose field map, and ContentType 101 must come back unchanged in
        // the listed item.
        await BridgeApi.StarAddAsync(me.ImToken, me.UserId, new() { ["clientMsgID"] = "m1", ["conversationID"] = "si_a_b", ["snapshot"] = "hello", ["contentType"] = 101 });
        var item = Assert.Single(await BridgeApi.StarListAsync(me.ImToken, me.UserId));
        Assert.Equal(("m1", "hello", 101), (item.ClientMsgID, item.Snapshot, item.ContentType));
        await BridgeApi.StarRemoveAsync(me.ImToken, me.UserId, "m1");
        Assert.Empty(await BridgeApi.StarListAsync(me.ImToken, me.UserId));
    }

    [Fact]
    public async Task Schedule_create_list_cancel()
    {
        var me = await BridgeEnv.SignUpAsync("Sc");
        var at = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        var id = await BridgeApi.ScheduleCreateAsync(me.ImToken, me.UserId, "peer1", "", "see you", at);
        var item = Assert.Single(await BridgeApi.ScheduleListAsync(me.ImToken, me.UserId));
        // SendAt is compared as a double because the listed item carries the time in that form.
        Assert.Equal((id, "see you", (double)at, "pending"), (item.Id, item.Text, item.SendAt, item.Status));
        await BridgeApi.ScheduleCancelAsync(me.ImToken, me.UserId, id);
        // Cancelling keeps the item in the list and only changes its status.
        Assert.Equal("cancelled", Assert.Single(await BridgeApi.ScheduleListAsync(me.ImToken, me.UserId)).Status);
    }

    [Fact]
    public async Task Directory_publish_then_search_by_q()
    {
        var me = await BridgeEnv.SignUpAsync("Di");
        // Prefixing the user id gives a group id that no other test uses.
        var gid = "g" + me.UserId;
        await BridgeApi.DirectoryPublishAsync(me.ImToken, me.UserId, gid, "Weekend hiking club");
        // Searching for "HIKING" finds "hiking", so the q match ignores case.
        Assert.Contains(gid, (await BridgeApi.DirectoryListAsync(me.ImToken, me.UserId, "HIKING")).Select(d => d.GroupID));
        Assert.DoesNotContain(gid, (await BridgeApi.DirectoryListAsync(me.ImToken, me.UserId, "chess")).Select(d => d.GroupID));
    }

    [Fact]
    public async Task Invite_link_stays_until_revoked()
    {
        var me = await BridgeEnv.SignUpAsync("In");
        var gid = "g" + me.UserId;
        var link = await BridgeApi.InviteCreateAsync(me.ImToken, me.UserId, gid);
        Assert.StartsWith("http://127.0.0.1:", link);
        // Creating a link again returns the same link. Only a revoke makes the next create produce
        // a new one.
        Assert.Equal(link, await BridgeApi.InviteCreateAsync(me.ImToken, me.UserId, gid));
        await BridgeApi.InviteRevokeAsync(me.ImToken, me.UserId, gid);
        Assert.NotEqual(link, await BridgeApi.InviteCreateAsync(me.ImToken, me.UserId, gid));
    }

    [Fact]
    public async Task Multipart_upload_returns_a_url_serving_the_same_bytes()
    {
        var me = await BridgeEnv.SignUpAsync("Up");
        var bytes = RandomBytes(5 * 1024 * 1024 + 1000);   // two parts at the default part size
        var url = await Net.UploadBytesAsync(bytes, "photo.jpg", me.ImToken, me.UserId);
        Assert.Equal(bytes, await Net.DownloadBytesAsync(url));
    }

    [Fact]
    public async Task Update_check_offers_a_newer_version_and_forces_below_minVersion()
    {
        try
        {
            _server.Manifest = new JsonObject { ["version"] = "1.2.0", ["minVersion"] = "1.0.0", ["url"] = "http://127.0.0.1/setup.exe", ["notes"] = "fixes" };
            // The record compares by value. Force is false here and true after minVersion becomes
            // 1.1.5, so these asserts hold only while the app's own version is at least 1.0.0 and
            // below 1.1.5.
            Assert.Equal(new UpdateChecker.UpdateInfo("1.2.0", "http://127.0.0.1/setup.exe", "fixes", false), await UpdateChecker.CheckAsync());
            // This edits the same JsonObject the server holds, so the next check sees the new
            // minVersion.
            _server.Manifest["minVersion"] = "1.1.5";
            Assert.True((await UpdateChecker.CheckAsync())!.Force);
        }
        finally { _server.Manifest = null; }
    }

    [Fact]
    public async Task A_manifest_without_version_or_url_gives_null()
    {
        try
        {
            // A manifest without a url gives null, and so does one without a version on the next
            // line.
            _server.Manifest = new JsonObject { ["version"] = "9.0.0" };
            Assert.Null(await UpdateChecker.CheckAsync());
            _server.Manifest = new JsonObject { ["url"] = "http://127.0.0.1/setup.exe" };
            Assert.Null(await UpdateChecker.CheckAsync());
        }
        finally { _server.Manifest = null; }
    }

    [Fact]
    public async Task An_auth_error_keeps_its_code_and_retryAfter()
    {
        var email = BridgeEnv.NewEmail();
        await BridgeApi.EmailSendCodeAsync(email, "register");
        // A second send inside the resend window is refused with rate_limited. RetryAfter falls
        // between 1 and ResendAfterSeconds.
        var ex = await Assert.ThrowsAsync<BridgeApi.AuthException>(() => BridgeApi.EmailSendCodeAsync(email, "register"));
        Assert.Equal("rate_limited", ex.Code);
        Assert.InRange(ex.RetryAfter, 1, _server.ResendAfterSeconds);

        // This picks a code that is always different from the one the server issued.
        var wrong = _server.LastCode(email) == "000000" ? "111111" : "000000";
        var bad = await Assert.ThrowsAsync<BridgeApi.AuthException>(() => BridgeApi.EmailRegisterAsync(email, wrong, BridgeEnv.Md5("x"), "X"));
        Assert.Equal("code_wrong", bad.Code);
    }

    [Fact]
    public async Task A_non_empty_error_becomes_ApiException()
    {
        var owner = await BridgeEnv.SignUpAsync("Ow");
        var other = await BridgeEnv.SignUpAsync("Ot");
        var post = await BridgeApi.MomentsCreateAsync(owner.ImToken, owner.UserId, "mine", []);
        // Deleting another user's post fails, and the server's error text becomes the exception
        // message.
        var ex = await Assert.ThrowsAsync<Net.ApiException>(() => BridgeApi.MomentsDeleteAsync(other.ImToken, other.UserId, post.Id));
        Assert.Equal("not your post", ex.Message);
    }

    [Fact]
    public async Task An_upload_without_part_signatures_re_signs_through_auth_sign()
    {
        var me = await BridgeEnv.SignUpAsync("Rs");
        var bytes = RandomBytes(3 * 1024 * 1024);
        // With no part signatures at initiate, the client has to sign each part through auth sign.
        // The lower MinPartSize lets the 3 MiB payload split into more than one part.
        _server.SignPartsAtInitiate = false;
        _server.MinPartSize = 1024 * 1024;
        try { Assert.Equal(bytes, await Net.DownloadBytesAsync(await Net.UploadBytesAsync(bytes, "a.bin", me.ImToken, me.UserId))); }
        finally { _server.SignPartsAtInitiate = true; _server.MinPartSize = 5 * 1024 * 1024; }
    }

    /// <summary>
    /// Random content means a round trip that drops or reorders parts would fail the byte compare.
    /// </summary>
    static byte[] RandomBytes(int n) { var b = new byte[n]; Random.Shared.NextBytes(b); return b; }
}
