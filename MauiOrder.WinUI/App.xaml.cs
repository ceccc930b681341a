/*
 * Starts the Windows host: the constructor loads the XAML-defined application and hooks unhandled
 * UI exceptions, then MAUI calls CreateMauiApp to get the app built by MauiProgram.
 */
using Microsoft.Maui;
namespace MauiOrder.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        this.InitializeComponent();

        // The handler never sets e.Handled, so logging the message does not change how the
        // exception is handled afterwards.
        this.UnhandledException += (s, e) =>
        {
            System.Diagnostics.Debug.WriteLine($"Unhandled WinUI exception: {e.Exception?.Message}");
        };
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
