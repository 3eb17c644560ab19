using System;
using WinRT.Interop;

namespace RenteZo.Views;

/// <summary>File pickers of a desktop app need the owner window's handle before they show.</summary>
public static class PickerWindow
{
    /// <summary>Ties <paramref name="picker"/> (an open or save picker) to the main window; false when there is none yet.</summary>
    public static bool TryInitializePicker(object picker)
    {
        try
        {
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
            return true;
        }
        catch { return false; }
    }
}
