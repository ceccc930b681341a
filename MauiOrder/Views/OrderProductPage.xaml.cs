/*
 * Binds the injected view model, refocuses the barcode entry 300 ms after the page appears and on
 * any tap, and has the view model clean up when the page disappears.
 */
using MauiOrder.ViewModels;
using Microsoft.Maui.Controls;

namespace MauiOrder.Views;

public partial class OrderProductPage : ContentPage
{
    private readonly OrderProductViewModel _vm;

    public OrderProductPage(OrderProductViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Cleanup unregisters on every disappearance, so coming back from SangPage or CropPage
        // must register again.
        _vm.RegisterMsg();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () =>
            BarcodeEntry.Focus());
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // OnDisappearing fires on every disappearance, not only the final close, so Cleanup can
        // run more than once for one page instance.
        _vm.Cleanup();
    }

    private void OnPageTapped(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
        => BarcodeEntry.Focus();
}
