using Microsoft.UI.Xaml.Media;

namespace RenteZo.ViewModels;

/// <summary>群成员 @提及 候选。</summary>
public sealed record MentionItem(string UserId, string Name, string Face)
{
    public ImageSource? FaceSrc => UiHelper.Img(Face);
}
