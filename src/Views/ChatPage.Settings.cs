using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using RenteZo.Data;
using RenteZo.Im;

namespace RenteZo.Views
{
    public sealed partial class ChatPage
    {
    }
}
