// Chat view with messages and compose bar.

using RenteZo.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Input;
using Windows.System;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using StorageFile = Windows.Storage.StorageFile;
using Colors = Microsoft.UI.Colors;
using Thickness = Microsoft.UI.Xaml.Thickness;
using DispatcherTimer = Microsoft.UI.Xaml.DispatcherTimer;

namespace RenteZo.Views;

public sealed partial class ChatPage : Page
{
}
