/*
 * Home screen: binds the injected view model and follows the server's messages only while shown,
 * so a client rebuilt by the settings screen is picked up on return.
 */
using MauiOrder.ViewModels;

namespace MauiOrder.Views;

public partial class MainPage : ContentPage
{
    readonly MainViewModel _vm;

    public MainPage(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RegisterMsg();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.UnregisterMsg();
    }
}
