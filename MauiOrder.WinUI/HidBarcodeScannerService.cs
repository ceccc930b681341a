/*
 * Holds a connection flag and passes scans on to subscribers. ConnectAsync and DisconnectAsync set
 * IsConnected and raise ConnectionChanged synchronously, even when the state is unchanged.
 * OnBarcodeScanned filters and trims its input before raising BarcodeReceived.
 */
using MauiOrder.Services;

namespace MauiOrder.WinUI;

/// <summary>
/// Windows (WinUI 3) implementation of IBarcodeScannerService targeting
/// USB HID barcode scanners that emit a newline (Enter) terminated string via keyboard wedge.
/// </summary>
public class HidBarcodeScannerService : IBarcodeScannerService
{
    public event Action<string>? BarcodeReceived;

    public event Action<bool>? ConnectionChanged;

    public bool IsConnected { get; private set; }

    public Task ConnectAsync()
    {
        IsConnected = true;
        ConnectionChanged?.Invoke(true);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        ConnectionChanged?.Invoke(false);
        return Task.CompletedTask;
    }

    public void OnBarcodeScanned(string barcode)
    {
        // Null, empty or whitespace-only input raises nothing, while "  123 " is delivered as
        // "123".
        if (string.IsNullOrWhiteSpace(barcode))
            return;

        BarcodeReceived?.Invoke(barcode.Trim());
    }
}
