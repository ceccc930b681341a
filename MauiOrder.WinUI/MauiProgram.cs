/*
 * Builds the Windows MauiApp on the shared app configuration and adds the Windows barcode service.
 */
using MauiOrder.Services;
using Microsoft.Maui.Hosting;

namespace MauiOrder.WinUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder.UseSharedMauiApp();
        // As a singleton, every consumer shares one connection state and one set of events.
        builder.Services.AddSingleton<IBarcodeScannerService, HidBarcodeScannerService>();

        return builder.Build();
    }
}
