using System.Text.Json.Nodes;
using RenteZo.Im;
using Xunit;

namespace RenteZo.Tests;

public class IMServiceTests
{
    static readonly IMService Im = IMService.Shared;

    [Fact]
    public async Task SignIn_RaisesConnected()
    {
        var connected = TestEnv.Tcs<bool>();
        // Only Connected completes the wait, and TrySetResult ignores any later repeat.
        void On(ConnState s) { if (s == ConnState.Connected) connected.TrySetResult(true); }
        Im.ConnStateChanged += On;
        try
        {
            var me = await TestEnv.SignInAsync();
            await TestEnv.Within(connected);
            Assert.Equal(me, Im.UserId);
            Assert.Equal(ConnState.Connected, Im.State);
        }
        finally { Im.ConnStateChanged -= On; }
    }

    [Fact]
    public async Task RejectedToken_RaisesError_ThatSignsOut()
    {
        // Logging out first starts the recording from a disconnected service, so the list begins
        // with Connecting.
        await Im.LogoutAsync();
        var states = new List<ConnState>();
        void On(ConnState s) { lock (states) states.Add(s); }
        Im.ConnStateChanged += On;
        try
        {
            // An empty token is rejected. LoginAsync returns false rather than throwing, after
            // raising Connecting, Failed and Error in that order.
            Assert.False(await Im.LoginAsync(TestEnv.NewUserId(), ""));
            lock (states) Assert.Equal([ConnState.Connecting, ConnState.Failed, ConnState.Error], states);
        }
        finally { Im.ConnStateChanged -= On; }
    }

    [Fact]
    public async Task CustomMessageToSelf_ComesBackThroughNewMessage()
    {
        var me = await TestEnv.SignInAsync();
        string data = new JsonObject { ["rentezoSignal"] = "invite", ["roomID"] = "r1" }.ToJsonString();
        var got = TestEnv.Tcs<JsonObject>();
        // Matches on the custom element's data so that other incoming messages are ignored.
        void On(JsonObject m) { if ((string?)m["customElem"]?["data"] == data) got.TrySetResult(m); }
        Im.NewMessage += On;
        try
        {
            // The stand-in reports progress first: only the final call carries the sent message.
            var (code, _, sent) = await Im.SendMessageAsync(Im.CreateCustomMessage(data, "", "rentezo-call"), me, "", null);
            Assert.Equal(0, code);
            Assert.Equal(data, (string?)JsonNode.Parse(sent)!["customElem"]!["data"]);

            var m = await TestEnv.Within(got);
            Assert.Equal(110, (int?)m["contentType"]);
            Assert.Equal(me, (string?)m["sendID"]);
        }
        finally { Im.NewMessage -= On; }
    }

    [Fact]
    public async Task HistoryAndConversationList_ReflectSentMessages()
    {
        var peer = await TestEnv.SignInAsync();
        // The second sign-in leaves the first user as the peer and makes a new user the sender of
        // the text.
        await TestEnv.SignInAsync();
        var (code, _, sent) = await Im.SendMessageAsync(Im.CreateTextMessage("hello history"), peer, "", null);
        Assert.Equal(0, code);
        string clientMsgId = (string)JsonNode.Parse(sent)!["clientMsgID"]!;
        string convId = Conversations.C2CPeer(peer);

        var page = await Im.GetHistoryMessagesAsync(convId, "", 20);
        // The message just sent is expected last on the page.
        var last = page["messageList"]!.AsArray().OfType<JsonObject>().Last();
        Assert.Equal(clientMsgId, (string?)last["clientMsgID"]);
        Assert.Equal("hello history", (string?)last["textElem"]?["content"]);

        var conv = (await Im.GetAllConversationListAsync()).OfType<JsonObject>()
            .Single(c => (string?)c["conversationID"] == convId);
        // latestMsg is held as a JSON string, so it has to be parsed a second time.
        var latest = JsonNode.Parse((string)conv["latestMsg"]!)!.AsObject();
        Assert.Equal(clientMsgId, (string?)latest["clientMsgID"]);
        Assert.Equal("hello history", Protocol.BriefOf(latest));
    }

    [Fact]
    public async Task Group_CreateMuteMemberTransferOwner()
    {
        var b = await TestEnv.SignInAsync();
        var c = await TestEnv.SignInAsync();
        // The owner signs in last, so as the current user it creates the group, with b and c as
        // members.
        var owner = await TestEnv.SignInAsync();
        var group = await Im.CreateGroupAsync("team", [b, c]);
        string gid = (string)group["groupID"]!;

        await Im.MuteGroupMemberAsync(gid, b, 600);
        await Im.TransferGroupOwnerAsync(gid, c);

        var members = (await Im.GetGroupMemberListAsync(gid, 0, 50)).OfType<JsonObject>()
            .ToDictionary(m => (string)m["userID"]!);
        // Three members: the creator plus the two invited.
        Assert.Equal(3, members.Count);
        Assert.True((long?)members[b]["muteEndTime"] > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // After the transfer c has roleLevel 100 and the former owner 20, and the group info names
        // c as owner.
        Assert.Equal(100, (int?)members[c]["roleLevel"]);
        Assert.Equal(20, (int?)members[owner]["roleLevel"]);
        var info = (await Im.GetGroupsInfoAsync(new IdList<string>(gid))).OfType<JsonObject>().Single();
        Assert.Equal(c, (string?)info["ownerUserID"]);
    }

    [Fact]
    public async Task SdkError_FailsTheTaskWithItsMessage()
    {
        await TestEnv.SignInAsync();
        // SDK failures surface as an IMException that carries a nonzero code and a message naming
        // the group id.
        var ex = await Assert.ThrowsAsync<IMException>(() => Im.DismissGroupAsync("no-such-group"));
        Assert.NotEqual(0, ex.Code);
        Assert.Contains("no-such-group", ex.Message);
    }

    [Fact]
    public async Task SendFailure_ReturnsTheCodeInsteadOfThrowing()
    {
        await TestEnv.SignInAsync();
        // A failed send does not throw: it returns its code and message in the tuple, with empty
        // data.
        var (code, msg, data) = await Im.SendMessageAsync(Im.CreateTextMessage("x"), "", "no-such-group", null);
        Assert.NotEqual(0, code);
        Assert.False(string.IsNullOrWhiteSpace(msg));
        Assert.Equal("", data);
    }
}
