/*
 * Packing-map screen: binds the injected view model and places the marker over the map image at
 * the selected row's Xx/Yy (the same 4800×2400 map space as OrderStoragePage) whenever the view
 * model raises MapSelectionChanged. Appearing registers for server messages and scanner-hub scans
 * and focuses the entry; disappearing undoes them and calls Cleanup.
 */
using MauiOrder.ViewModels;

namespace MauiOrder.Views;

public partial class OrderMapPage : ContentPage
{
    private const double MAP_SRC_W = 4800;
    private const double MAP_SRC_H = 2400;

    private readonly OrderMapViewModel _vm;

    public OrderMapPage(OrderMapViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RegisterMsg();
        _vm.MapSelectionChanged += PlaceMarker;
        BleScannerHub.BarcodeReceived += OnBleBarcode;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () => BarcodeEntry.Focus());
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.MapSelectionChanged -= PlaceMarker;
        BleScannerHub.BarcodeReceived -= OnBleBarcode;
        _vm.Cleanup();
    }

    private void OnBleBarcode(string barcode)
    {
        _vm.BarcodeInput = barcode;
        if (_vm.BarcodeCompletedCommand.CanExecute(null))
            _vm.BarcodeCompletedCommand.Execute(null);
    }

    /// <summary>
    /// A row at (0,0) has no location and hides the marker, as OrderStoragePage draws none.
    /// </summary>
    private void PlaceMarker()
    {
        var row = _vm.SelectedProduct;
        MapMarker.IsVisible = row != null && (row.Xx > 0 || row.Yy > 0);
        if (!MapMarker.IsVisible) return;
        MapMarker.TranslationX = row!.Xx / MAP_SRC_W * MapImage.Width - MapMarker.WidthRequest / 2;
        MapMarker.TranslationY = row.Yy / MAP_SRC_H * MapImage.Height - MapMarker.HeightRequest / 2;
    }
}
