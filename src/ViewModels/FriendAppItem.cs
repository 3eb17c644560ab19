using System.Text.Json.Nodes;

namespace RenteZo.ViewModels;

/// <summary>收到的好友申请。</summary>
public sealed record FriendAppItem(string UserId, string Nickname, string ReqMsg)
{
    /// <summary>The applicant is the sender (fromUserID) of a request received.</summary>
    public static FriendAppItem FromJson(JsonObject a)
    {
        var uid = (string?)a["fromUserID"] ?? "";
        var nick = (string?)a["fromNickname"];
        return new FriendAppItem(uid, string.IsNullOrEmpty(nick) ? uid : nick, (string?)a["reqMsg"] ?? "");
    }
}
