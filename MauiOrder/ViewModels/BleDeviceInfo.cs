/*
 * The toolkit generates a public property for each [ObservableProperty] field; setting it raises
 * PropertyChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MauiOrder.ViewModels
{
    public partial class BleDeviceInfo : ObservableObject
    {
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _id = "";
        [ObservableProperty] private int _rssi;
    }
}
