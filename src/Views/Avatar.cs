using Microsoft.UI.Xaml.Controls;

namespace RenteZo.Views;

/// <summary>A round face picture of a given size, from an image URL.</summary>
public sealed class Avatar : UserControl
{
    private readonly PersonPicture _picture = new();
    private string _faceUrl = "";

    public Avatar(int size)
    {
        Content = _picture;
        Size = size;
    }

    public string FaceUrl
    {
        get => _faceUrl;
        set { _faceUrl = value; _picture.ProfilePicture = UiHelper.Img(value); }
    }

    public int Size
    {
        get => (int)_picture.Width;
        set { _picture.Width = _picture.Height = Width = Height = value; }
    }
}
