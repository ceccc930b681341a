/*
 * Connects the page lifecycle to the view model and sizes the product grid to the screen.
 * Appearing registers messages, subscribes to the scanner hub and focuses the entry, and
 * disappearing undoes both. Scanned and typed barcodes both end in BarcodeRun.
 */
using MauiOrder.ViewModels;

namespace MauiOrder.Views
{
    public partial class OrderLoadingPage : ContentPage
    {
        private readonly OrderLoadingViewModel _vm;

        public OrderLoadingPage(OrderLoadingViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            BindingContext = vm;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _vm.RegisterMsg();
            // This is paired with the removal in OnDisappearing, so repeated appearances keep a
            // single handler.
            BleScannerHub.BarcodeReceived += OnBleBarcode;
            entBarcode.Focus();
            UpdateSpan();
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
            // The scanned text is stored first, so BarcodeRun reads it just as it would typed
            // input.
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
            if (evmelioCollectionView?.ItemsLayout is GridItemsLayout gl)
            {
                // A width of 700 gives 2 columns, and 950 gives 3.
                gl.Span = Width >= 900 ? 3 : Width >= 600 ? 2 : 1;
                bool isWidePhone = DeviceInfo.Idiom == DeviceIdiom.Phone && Width >= 600;
                // Phones at least 600 wide get a shorter header, leaving more height for the grid.
                topScrollView.HeightRequest = isWidePhone ? 140 : 220;

            }
        }

        void OnBarcodeCompleted(object sender, EventArgs e)
        {
            _vm.BarcodeRun();
        }
    }
}
