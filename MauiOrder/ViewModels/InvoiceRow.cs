/*
 * Holds one invoice row for binding. Every field raises change notices. Setting Gcode to a new
 * value fills GcodeName and GcodeColor through the generated change hook, so the view shows a
 * carrier label and colour without extra calls.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MauiOrder.ViewModels;

// INotifyPropertyChanged 는 ObservableObject가 이미 구현
public partial class InvoiceRow : ObservableObject
{
    [ObservableProperty] private int no1 = 0;
    [ObservableProperty] private string gcode = "";
    [ObservableProperty] private string xkey = "";
    [ObservableProperty] private string bdate = "";
    [ObservableProperty] private string obno = "";
    [ObservableProperty] private int bsu = 0;
    [ObservableProperty] private string bgu1 = "";
    [ObservableProperty] private string bgu2 = "";
    [ObservableProperty] private string bgu6 = "";
    [ObservableProperty] private string bmsg = "";

    [ObservableProperty] private bool isSelected = false;

    /// <summary>
    /// GcodeName stays empty and GcodeColor gray until Gcode gets a value other than the empty
    /// string, because the hook runs only on a real change.
    /// </summary>
    [ObservableProperty] private string gcodeName = "";
    [ObservableProperty] private Microsoft.Maui.Graphics.Color gcodeColor = Colors.Gray;

    /// <summary>
    /// An unknown code, such as "999", is shown as its own name, in the same colour as 301 and 302.
    /// </summary>
    partial void OnGcodeChanged(string value)
    {
        (GcodeName, GcodeColor) = value switch
        {
            "101" => ("경동", Color.FromArgb("#2F308D")),
            "102" => ("대신", Color.FromArgb("#1E90FF")),
            "201" => ("CJ", Color.FromArgb("#FF4500")),
            "202" => ("우체국", Color.FromArgb("#32CD32")),
            "301" => ("용달", Color.FromArgb("#FF0000")),
            "302" => ("자채", Color.FromArgb("#FF0000")),
            "400" => ("제작", Color.FromArgb("#00CED8")),
            _     => (value, Color.FromArgb("#FF0000"))
        };
    }
}
