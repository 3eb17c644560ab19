/*
 * Immutable pair of a commenter's display name and comment text.
 */
namespace RenteZo.ViewModels;

/// <summary>朋友圈评论行：评论人显示名 + 内容。</summary>
public sealed class MomentCommentItem(string name, string text)
{
    public string Name { get; } = name;
    public string Text { get; } = text;
}
