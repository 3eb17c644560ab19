using Microsoft.UI.Xaml.Media;

namespace RenteZo.ViewModels;

/// <summary>群成员 @提及 候选。</summary>
public sealed record MentionItem(string UserId, string Name, string Face)
{
    public ImageSource? FaceSrc => UiHelper.Img(Face);

    // What the mention list's row binds: the face, the name and, below it, the user ID.
    public ImageSource? Picture => FaceSrc;
    public string Text => Name;
    public string Detail => UserId;
    public Microsoft.UI.Xaml.Visibility DetailVisibility => UiHelper.VisText(Detail);
}
