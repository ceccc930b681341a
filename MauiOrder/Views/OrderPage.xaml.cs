/*
 * Code-behind that binds the injected view model, goes back one route on close, sets the card
 * column count from page width, and pairs the view model's message registration on appearing with
 * cleanup on disappearing.
 */
using MauiOrder.ViewModels;

namespace MauiOrder.Views;

public partial class OrderPage : ContentPage
{
    readonly OrderViewModel _vm;

    public OrderPage(OrderViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    async void OnBackClicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("..");

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Under 600 gives 1 column, under 900 gives 2, otherwise 3; 750 gives 2.
        var span = width < 600 ? 1 : width < 900 ? 2 : 3;
        // The span is only written when it differs.
        if (OrderList.ItemsLayout is Microsoft.Maui.Controls.GridItemsLayout gil && gil.Span != span)
            gil.Span = span;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RegisterMsg();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Runs on every disappearance, so each appearance registers again.
        _vm.Cleanup();
    }
}
