using System.Text.Json.Nodes;

namespace RenteZo.ViewModels;

/// <summary>好友 / 用户条目（好友列表、搜索结果、选人列表共用）。</summary>
public sealed record FriendItem(string UserId, string Nickname, string FaceUrl)
{
    /// <summary>
    /// Reads the SDK's friend JSON (friendUserID) as well as its user JSON (userID), flat or under
    /// publicInfo; an empty nickname shows the user ID.
    /// </summary>
    public static FriendItem FromJson(JsonObject j)
    {
        var o = (j["publicInfo"] as JsonObject) ?? j;
        var uid = (string?)o["friendUserID"] ?? (string?)o["userID"] ?? "";
        var nick = (string?)o["nickname"];
        return new FriendItem(uid, string.IsNullOrEmpty(nick) ? uid : nick, (string?)o["faceURL"] ?? "");
    }
}
