/*
 * Holds one joined group as read-only values built from the SDK's group JSON by FromJson, with
 * missing fields read as empty strings.
 */
using System.Text.Json.Nodes;
using RenteZo.Data;
using Microsoft.UI.Xaml.Media;

namespace RenteZo.ViewModels;

/// <summary>已加入的群。</summary>
public sealed class GroupEntry(string groupId, string name, string memberText, string faceUrl)
{
    public string GroupId { get; } = groupId;
    public string Name { get; } = name;
    public string MemberText { get; } = memberText;
    public string FaceUrl { get; } = faceUrl;

    /// <summary>Made on each read, so the entry itself holds no WinRT object.</summary>
    public ImageSource? Face => UiHelper.Img(FaceUrl);

    /// <summary>
    /// The member text is localized once here from memberCount, and a missing count reads as 0.
    /// </summary>
    public static GroupEntry FromJson(JsonObject g) => new(
        (string?)g["groupID"] ?? "",
        (string?)g["groupName"] ?? "",
        Localization.FormatText("membersCount", (int?)g["memberCount"] ?? 0),
        (string?)g["faceURL"] ?? "");
}
