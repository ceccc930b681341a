/*
 * Registers navigation routes so Shell can push these page types by name.
 */
using MauiOrder.Views;

namespace MauiOrder
{
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        /// <summary>
        /// LoginPage and MainPage get no registration here; they are reachable only through their
        /// ShellContent routes in the XAML.
        /// </summary>
        public AppShell()
        {
            InitializeComponent();
           // ── 페이지 라우트 등록 ───────────────────────────
            Routing.RegisterRoute("OrderPage", typeof(OrderPage));
            Routing.RegisterRoute("InvoicePage", typeof(InvoicePage));
            Routing.RegisterRoute("SangPage", typeof(SangPage));
            Routing.RegisterRoute("OrderProductPage",  typeof(OrderProductPage));
            Routing.RegisterRoute("OrderMapPage",      typeof(OrderMapPage));
            Routing.RegisterRoute("OrderStoragePage",  typeof(OrderStoragePage));
            Routing.RegisterRoute("OrderLoadingPage",  typeof(OrderLoadingPage));
            Routing.RegisterRoute("SangJegPage",       typeof(SangJegPage));
            Routing.RegisterRoute("SettingsPage",      typeof(SettingsPage));
            // CropPage has no ShellContent in the XAML, so this registration is the only route by
            // which Shell navigation reaches it.
            Routing.RegisterRoute("CropPage",          typeof(CropPage));
        }
    }
}
