/*
 * Configures the shared MAUI app builder: registers code page encodings, sets App as the root with
 * its fonts, registers the shell, view models and pages for dependency injection, and turns on
 * gesture and SkiaSharp support.
 */
using MauiOrder.ViewModels;
using MauiOrder.Views;
using System.Text;
using AppoMobi.Maui.Gestures;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace MauiOrder
{
    public static class MauiProgramExtensions
    {
        /// <summary>
        /// Returns the same builder so callers can chain further setup before Build.
        /// </summary>
        public static MauiAppBuilder UseSharedMauiApp(this MauiAppBuilder builder)
        {
            // CP949 등 코드페이지 인코딩 등록
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts => {
                    fonts.AddFont("OpenSans-Regular.ttf",  "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Shell
            builder.Services
                .AddSingleton<AppShell>();

            // ViewModels
            builder.Services.AddTransient<LoginViewModel>();
            // View models are transient, so each resolution creates a new instance and no state is
            // shared between resolutions.
            builder.Services.AddTransient<MainViewModel>();
            builder.Services.AddTransient<OrderViewModel>();
            builder.Services.AddTransient<InvoiceViewModel>();
            builder.Services.AddTransient<OrderLoadingViewModel>();
            builder.Services.AddTransient<OrderProductViewModel>();
            builder.Services.AddTransient<OrderStorageViewModel>();
            builder.Services.AddTransient<OrderMapViewModel>();
            builder.Services.AddTransient<SangViewModel>();
            builder.Services.AddTransient<SangJegViewModel>();
            builder.Services.AddTransient<SettingsViewModel>();

            // Pages
            builder.Services.AddTransient<LoginPage>();
            // Pages are transient too, unlike the single AppShell instance kept for the app's
            // lifetime.
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<OrderPage>();
            builder.Services.AddTransient<InvoicePage>();
            builder.Services.AddTransient<OrderLoadingPage>();
            builder.Services.AddTransient<OrderProductPage>();
            builder.Services.AddTransient<OrderStoragePage>();
            builder.Services.AddTransient<OrderMapPage>();
            builder.Services.AddTransient<SangPage>();
            builder.Services.AddTransient<SangJegPage>();
            builder.Services.AddTransient<CropPage>();
            builder.Services.AddTransient<SettingsPage>();

            // Registers the handlers that the gesture and SkiaSharp libraries need for their
            // controls.
            builder.UseGestures();
            builder.UseSkiaSharp();

            ConfigureSoftKeyboardSuppression();

            return builder;
        }

        private static void ConfigureSoftKeyboardSuppression()
        {
            // AppendToMapping runs the named step after the built-in Entry mappings for every
            // Entry handler.
            Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping(
                "HideSoftInputPolicy",
                (handler, entry) =>
                {
                });
        }

        /// <summary>
        /// Walks up the Parent chain from el and returns the nearest Page, el itself included;
        /// returns null when el is null or no ancestor is a Page.
        /// </summary>
        private static Page? FindParentPage(Element? el)
        {
            for (; el != null; el = el.Parent)
            {
                if (el is Page page)
                    return page;
            }
            return null;
        }
    }
}
