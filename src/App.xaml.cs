using Microsoft.UI.Xaml;
using RenteZo.Call;
using RenteZo.Data;

namespace RenteZo;

/// <summary>The start: texts first, then the main window, the call signalling and crash reports.</summary>
public partial class App : Application
{
    /// <summary>The one main window; pickers and dialogs take its handle.</summary>
    public static MainWindow MainWindowInstance { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => Task.Run(() => BridgeApi.CrashReportAsync("windows", "1.1.0",
            SessionStore.Load()?.UserId ?? "", e.Exception?.Message ?? e.Message, e.Exception?.StackTrace ?? "")).Wait(TimeSpan.FromSeconds(3));
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Every Localize binding is read once, so the language must be loaded before any page.
        Localization.Load();
        MainWindowInstance = new MainWindow();
        CallService.Shared.Init(MainWindowInstance.DispatcherQueue);
        MainWindowInstance.Activate();
    }
}
