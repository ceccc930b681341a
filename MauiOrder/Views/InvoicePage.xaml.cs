/*
 * Connects the page to the view model: on appearing it registers messages, listens to the static
 * Bluetooth scanner hub and focuses the entry, and on disappearing it cleans up and stops
 * listening. Scanned and typed barcodes both end in BarcodeRun, and the grid span follows the page
 * width.
 */
namespace MauiOrder.Views;

using Microsoft.Maui.Devices;
using MauiOrder.ViewModels;
using Microsoft.Maui.Controls;

public partial class InvoicePage : ContentPage
{
    private readonly InvoiceViewModel _vm;

    public InvoicePage(InvoiceViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RegisterMsg();

        // Removed again in OnDisappearing, so a hidden page stops taking scans from the static
        // hub.
        BleScannerHub.BarcodeReceived += OnBleBarcode;

        // HID 트리거용 포커스 유지
        entBarcode.Focus();

        // 폭 변경 대응 초기 설정
        UpdateSpan();
        // 최초 EvmelioList 이미지 세팅
        _vm.NotifyEvmelioImages();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.Cleanup();
        BleScannerHub.BarcodeReceived -= OnBleBarcode;
    }

    private void OnBleBarcode(string barcode)
    {
        // Setting the input first makes BarcodeRun read the scanned value, just as with typed
        // entry.
        _vm.BarcodeInput = barcode;
        _vm.BarcodeRun();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        UpdateSpan();
    }

    private void UpdateSpan()
    {
        if (evmelioCollectionView?.ItemsLayout is GridItemsLayout grid)
        {
            // A width of 700 gives 2 columns and 950 gives 3.
            grid.Span = Width >= 900 ? 3 : Width >= 600 ? 2 : 1;

            // 폴더블 단일 화면에서 운송장 목록 높이 조절
            var isTall = DeviceInfo.Idiom == DeviceIdiom.Phone && Width >= 600;
            topScrollView.HeightRequest = isTall ? 140 : 220;
        }
    }

    private void OnBarcodeCompleted(object sender, EventArgs e)
    {
        _vm.BarcodeRun();
    }
}
