/*
 * Login screen: binds the injected view model, registers it for server replies while shown and
 * releases its clock and message handler when the page goes away.
 */
using MauiOrder.ViewModels;

namespace MauiOrder.Views;

public partial class LoginPage : ContentPage
{
    readonly LoginViewModel _vm;

    public LoginPage(LoginViewModel vm)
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
        _vm.Cleanup();
    }
}
