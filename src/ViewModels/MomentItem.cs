/*
 * Wraps one moment post for display, computing each bound value on every read from the post and
 * the current user's id: names, time, media layout, and like and comment state. Only Expanded is
 * stored. Changing it raises change notifications for the two properties that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RenteZo.Data;
using Microsoft.UI.Xaml.Media;
using Post = RenteZo.Data.BridgeApi.MomentPost;

namespace RenteZo.ViewModels
{
    // Image layout: 1 → single image, 2/4 → four-cell grid, 3/5+ → image grid.
    public sealed partial class MomentItem : ObservableObject
    {
        public Post Post { get; }

        public MomentItem(Post post, string myUserId)
        {
            Post = post;
            MyUserId = myUserId;
        }

        [ObservableProperty]
        private bool expanded;

        /// <summary>
        /// Falls back to the poster's user id when the nickname is null or empty.
        /// </summary>
        public string Nickname => !string.IsNullOrEmpty(Post.Nickname) ? Post.Nickname : Post.UserID;

        /// <summary>
        /// Takes the first character upper-cased, so "alice" gives "A"; an empty name gives "?".
        /// </summary>
        public string Initial => Nickname.Length > 0 ? Nickname.Substring(0, 1).ToUpperInvariant() : "?";

        public string TimeText => UiHelper.TimeAgo((long)Post.CreatedAt);

        public ImageSource? Face => UiHelper.Img(Post.FaceURL);

        public Microsoft.UI.Xaml.Visibility MineVis => UiHelper.Vis(Post.UserID == MyUserId);

        // Collapse long text (>180 chars or >=6 lines) with a toggle button.
        public bool NeedClamp => Content.Length > 180 || Content.Count(c => c == '\n') >= 6;

        /// <summary>
        /// Six lines while a long post is collapsed; 0 removes the limit, since XAML's MaxLines
        /// treats 0 as unlimited.
        /// </summary>
        public int ContentMaxLines => NeedClamp && !Expanded ? 6 : 0;

        public string ExpandBtnText => Localization.Localize(Expanded ? "momentCollapse" : "momentExpand");

        public Microsoft.UI.Xaml.Visibility ExpandBtnVis => UiHelper.Vis(NeedClamp && !string.IsNullOrEmpty(Content));

        /// <summary>
        /// Only these two properties read Expanded, so NeedClamp and ExpandBtnVis need no
        /// notification here.
        /// </summary>
        partial void OnExpandedChanged(bool value)
        {
            OnPropertyChanged(nameof(ContentMaxLines));
            OnPropertyChanged(nameof(ExpandBtnText));
        }

        public List<string> Images => Post.Images;

        public string SingleImage => Post.Images.Count == 1 ? Post.Images[0] : "";

        /// <summary>
        /// A video URL yields an empty source, so no image is loaded and the video badge below is
        /// shown instead.
        /// </summary>
        public ImageSource? SingleImageSrc => UiHelper.Img(UiHelper.IsVideoUrl(SingleImage) ? "" : SingleImage);

        public Microsoft.UI.Xaml.Visibility SingleImageVis => UiHelper.Vis(Post.Images.Count == 1);

        public Microsoft.UI.Xaml.Visibility SingleVideoBadgeVis => UiHelper.Vis(Post.Images.Count == 1 && UiHelper.IsVideoUrl(SingleImage));

        public Microsoft.UI.Xaml.Visibility FourGridVis => UiHelper.Vis(Post.Images.Count is 2 or 4);

        /// <summary>
        /// With no images, the single, four-cell and grid layouts all stay collapsed.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility GridImagesVis => UiHelper.Vis(Post.Images.Count >= 3 && Post.Images.Count != 4);

        public bool ILiked => Post.Likes.Any(l => l.UserID == MyUserId);

        public string LikeGlyph => ILiked ? "\uEB52" : "\uEB51";

        public string LikeMenuText => Localization.Localize(ILiked ? "momentUnlike" : "like");

        public string CommentBtnText => Localization.Localize("comment");

        /// <summary>
        /// Each liker shows as their nickname, or their user id if it is empty, joined by an
        /// ideographic comma; for example "Ann" and a nameless "u2" give "Ann、u2".
        /// </summary>
        public string LikeNames => Post.Likes.Count > 0
            ? string.Join("、", Post.Likes.Select(l => !string.IsNullOrEmpty(l.Nickname) ? l.Nickname : l.UserID))
            : "";

        public Microsoft.UI.Xaml.Visibility LikeNamesVis => UiHelper.Vis(Post.Likes.Count > 0);

        /// <summary>
        /// Builds a new list on every read, using the same nickname-or-user-id fallback as the like
        /// names.
        /// </summary>
        public List<MomentCommentItem> CommentItems => Post.Comments
            .Select(c => new MomentCommentItem(
                !string.IsNullOrEmpty(c.Nickname) ? c.Nickname : c.UserID, c.Text))
            .ToList();

        public Microsoft.UI.Xaml.Visibility CommentsVis => UiHelper.Vis(Post.Comments.Count > 0);

        public Microsoft.UI.Xaml.Visibility SocialVis => UiHelper.Vis(Post.Likes.Count > 0 || Post.Comments.Count > 0);

        /// <summary>
        /// The divider appears only when both likes and comments are present.
        /// </summary>
        public Microsoft.UI.Xaml.Visibility LikeCommentDividerVis => UiHelper.Vis(Post.Likes.Count > 0 && Post.Comments.Count > 0);

        public string Id => Post.Id;

        public string Content => Post.Content;

        public string MyUserId { get; }
    }
}
