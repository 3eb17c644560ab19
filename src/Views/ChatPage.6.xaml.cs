using Microsoft.UI.Xaml.Controls;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
}
