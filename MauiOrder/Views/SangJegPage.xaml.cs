/*
 * Ties the barcode page's lifecycle to its view model. On appearing, it reattaches the view model
 * handlers, refreshes the product image, subscribes to Bluetooth scanner barcodes and focuses the
 * entry. On disappearing, it cleans up and unsubscribes. A scanned barcode goes into BarcodeInput
 * and runs through the same command as a typed Enter.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using MauiOrder.ViewModels;
using Microsoft.Maui;

namespace MauiOrder.Views;

public partial class SangJegPage : ContentPage
{
    private readonly SangJegViewModel _vm;

    public SangJegPage(SangJegViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // ViewModel 핸들러 재연결
        _vm.AttachHandlers();

        _vm.NotifySangImage();

        // BLE 바코드 → BarcodeInput 에 세팅 + BarcodeCompletedCommand 자동 실행
        BleScannerHub.BarcodeReceived += OnBleBarcode;

        // 페이지 노출 후 바코드 Entry에 포커스
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () =>
        {
            BarcodeEntry.Focus();
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.Cleanup();
        // Removing the handler here matches the subscription in OnAppearing, so each appearance
        // leaves exactly one handler on the hub's event.
        BleScannerHub.BarcodeReceived -= OnBleBarcode;
    }


    private void OnBleBarcode(string barcode)
    {
        // ViewModel에 세팅
        _vm.BarcodeInput = barcode;

        // 기존 Enter 로직 재사용
        if (_vm.BarcodeCompletedCommand.CanExecute(null))
        {
            _vm.BarcodeCompletedCommand.Execute(null);
        }
    }
}
