/*
 * Drives the home screen. The constructor fills the user line, sets the server and scanner
 * indicators from their current state, and subscribes to app messages and scanner connection
 * events. OnMsgReceived then updates those indicators and the user line, and logs file and
 * download messages on the main thread. Navigation commands route to named Shell pages. Cleanup
 * must be called to undo the constructor's subscriptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Threading.Tasks;


namespace MauiOrder.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    // Android: smaller FontSize for UserInfo label
    public bool IsAndroid => Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android;
    /// <summary>
    /// These values are recomputed on each read with no change notification, so they stay fixed for
    /// the view's lifetime.
    /// </summary>
    public double UserInfoFontSize => IsAndroid ? 11 : 13;
    public bool ShowTcpStatusText => !IsAndroid;    

    /// <summary>
    /// These starting values match the "close" message case; the constructor overwrites them right
    /// away.
    /// </summary>
    [ObservableProperty] private string _tcpStatusColor = "#C62828";
    [ObservableProperty] private string _tcpStatusText = "연결 안됨";
    [ObservableProperty] private string _userInfo = "";
    [ObservableProperty] private string _logText = "";

    [ObservableProperty] private string _bleIcon = "🔴";

    public MainViewModel()
    {
        Title = "AnOrder";
        UserInfo = $"{Calriren.UP_name}  [{Calriren.Company_name} / {Calriren.Storage_name}]";

        RegisterMsg();
        // A null client counts as not connected, which shows the in-progress values rather than
        // the closed ones until a "sock" message arrives.
        UpdateConnectionStatus(Calriren.client?.IsConnected ?? false);

        BleIcon = BleScannerHub.IsConnected ? "🟢" : "🔴";
        // Cleanup removes this handler; otherwise it stays attached after the page is gone.
        BleScannerHub.ConnectionChanged += OnBleChanged;
    }

    private void OnBleChanged(bool connected)
    {
        // The change is posted to the main thread, so bindings update there whatever thread raised
        // the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            BleIcon = connected ? "🟢" : "🔴";
        });
    }

    private void UpdateConnectionStatus(bool connected)
    {
        if (connected)
        {
            TcpStatusColor = "#2E7D32";
            TcpStatusText = "연결됨";
        }
        else
        {
            TcpStatusColor = "#F57F17";
            TcpStatusText = "연결 중...";
        }
    }

    // ---- Navigation Commands ----

    [RelayCommand]
    private Task GoOrderAsync() => Shell.Current.GoToAsync("OrderPage");

    [RelayCommand]
    private Task GoInvoiceAsync() => Shell.Current.GoToAsync("InvoicePage");

    [RelayCommand]
    private Task GoOrderProductAsync() => Shell.Current.GoToAsync("OrderProductPage");

    [RelayCommand]
    private Task GoOrderMapAsync() => Shell.Current.GoToAsync("OrderMapPage");

    [RelayCommand]
    private Task GoOrderStorageAsync() => Shell.Current.GoToAsync("OrderStoragePage");

    [RelayCommand]
    private Task GoOrderLoadingAsync() => Shell.Current.GoToAsync("OrderLoadingPage");

    [RelayCommand]
    private Task GoSangAsync() => Shell.Current.GoToAsync("SangPage");

    [RelayCommand]
    private Task GoSangJegAsync() => Shell.Current.GoToAsync("SangJegPage");

    [RelayCommand]
    private Task GoSettingsAsync() => Shell.Current.GoToAsync("SettingsPage");

    [RelayCommand]
    private async Task ExitAsync()
    {
        // Only a yes answer closes the client and then quits; the null checks skip either step
        // when there is no client or application.
        var ok = await ConfirmAsync("종료", "프로그램을 종료하시겠습니까?", "예", "아니오");
        if (ok)
        {
            Calriren.client?.Close();
            App.Current?.Quit();
        }
    }

    // ---- Message Handling ----

    protected override void OnMsgReceived(string gu, string msg)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            switch (gu)
            {
                case "sock":
                    if (msg == "connect")
                    {
                        TcpStatusColor = "#2E7D32";
                        TcpStatusText = "연결됨";
                    }
                    else if (msg == "close")
                    {
                        TcpStatusColor = "#C62828";
                        TcpStatusText = "연결 안됨";
                    }
                    break;

                case "UCODE":
                    // Rebuilds the constructor's user line and appends the received code.
                    UserInfo = $"{Calriren.UP_name}  [{Calriren.Company_name} / {Calriren.Storage_name}]  [{msg}]";
                    break;

                // END with any other UC_send value matches no case and is ignored; the alert is
                // started but not awaited.
                case "END" when Calriren.UC_send == "OK":
                    _ = AlertAsync("알림", "서버에서 종료 명령을 수신했습니다.", "확인");
                    break;

                // Any other message kind is ignored.
                case "FILE":
                case "<down>":
                    AddLog(gu, msg);
                    break;
            }
        });
    }

    private void AddLog(string gu, string msg)
    {
        // The new line is prepended, so the log reads newest first.
        var line = $"[{DateTime.Now:HH:mm:ss}] {gu} → {msg}\n";
        var text = line + LogText;
        // Trimming drops the oldest text, possibly mid-line: 2990 existing characters plus a
        // 20-character line gives 3010, cut to 3000.
        LogText = text.Length > 3000 ? text[..3000] : text;
    }

    public void Cleanup()
    {
        // Undoes the constructor's RegisterMsg and scanner subscription.
        UnregisterMsg();
        BleScannerHub.ConnectionChanged -= OnBleChanged;
    }
}
