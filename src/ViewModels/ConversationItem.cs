/*
 * Holds one conversation-list row as observable properties, filled from the SDK's conversation
 * JSON by the constructor and refreshed in place by Update when a change arrives. IsGroup,
 * HasUnread, TimeText and Face are derived, and the generated notifications keep HasUnread,
 * TimeText and Face in step with their sources.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using RenteZo.Data;
using RenteZo.Im;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.ViewModels;

/// <summary>会话列表的一行，由 SDK 的会话 JSON 构建并随其变化更新。</summary>
public sealed partial class ConversationItem : ObservableObject
{
    /// <summary>The conversation ex value that files a conversation under folderArchived.</summary>
    public const string ArchivedEx = "rentezo:archived";

    public ConversationItem(JsonObject c)
    {
        // The ID is read once and Update never changes it, so it identifies the row across
        // updates.
        ConversationId = (string?)c["conversationID"] ?? "";
        Update(c);
    }

    public string ConversationId { get; }

    [ObservableProperty] private string userId = "";
    [ObservableProperty] private string groupId = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Face))]
    private string faceUrl = "";

    [ObservableProperty] private string showName = "";
    [ObservableProperty] private string brief = "";
    [ObservableProperty] private string draftText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeText))]
    private long latestTime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int unreadCount;

    [ObservableProperty] private bool isPinned;
    [ObservableProperty] private bool isMuted;
    [ObservableProperty] private bool isArchived;

    /// <summary>A group whose info ex marks it as a channel (see ChatPage's group header).</summary>
    [ObservableProperty] private bool isChannel;

    public bool IsGroup => GroupId.Length > 0;
    public bool HasUnread => UnreadCount > 0;
    public string TimeText => UiHelper.TimeSmart(LatestTime);
    public ImageSource? Face => UiHelper.Img(FaceUrl);

    /// <summary>Takes the fields of a conversation JSON (get_all_conversation_list or a change event).</summary>
    public void Update(JsonObject c)
    {
        UserId = (string?)c["userID"] ?? "";
        GroupId = (string?)c["groupID"] ?? "";
        var name = (string?)c["showName"];
        // An empty or missing showName falls back to the group ID for groups, and otherwise to the
        // user ID.
        ShowName = string.IsNullOrEmpty(name) ? (GroupId.Length > 0 ? GroupId : UserId) : name;
        FaceUrl = (string?)c["faceURL"] ?? "";
        UnreadCount = (int?)c["unreadCount"] ?? 0;
        IsPinned = (bool?)c["isPinned"] ?? false;
        // Any non-zero receive option counts as muted.
        IsMuted = ((int?)c["recvMsgOpt"] ?? 0) != 0;
        // Only an exact match with ArchivedEx archives the row. Any other ex value leaves it
        // unarchived.
        IsArchived = (string?)c["ex"] == ArchivedEx;
        DraftText = (string?)c["draftText"] ?? "";

        // latestMsg is the last message's JSON as a string.
        JsonObject? latest = null;
        // latestMsg may already be an object. Otherwise a missing or unparsable string makes Parse
        // throw, which leaves latest null and Brief empty.
        try { latest = c["latestMsg"] is JsonObject o ? o : JsonNode.Parse((string?)c["latestMsg"] ?? "") as JsonObject; }
        catch { }
        Brief = DraftText.Length > 0 ? Localization.FormatText("draftPrefix", DraftText)
              : latest != null ? Protocol.BriefOf(latest) : "";
        // A draft's time counts only while draft text exists. Send time 1000 and draft time 2000
        // give 2000 with a draft and 1000 without one.
        LatestTime = Math.Max((long?)c["latestMsgSendTime"] ?? 0, DraftText.Length > 0 ? (long?)c["draftTextTime"] ?? 0 : 0);
    }
}
