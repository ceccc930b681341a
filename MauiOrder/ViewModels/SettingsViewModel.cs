/*
 * Loads saved settings into bindable properties when constructed and writes them back on save,
 * then rebuilds the shared Calriren.client from the saved address and port. Scanner state mirrors
 * BleScannerHub through static events that LoadSettings subscribes. Both handlers post their
 * updates to the main thread. The update command runs in order: check for a version, confirm with
 * the user, verify the updater exists, download with progress, start the updater, then quit. The
 * connection test only opens and closes a TCP socket, with a five-second limit.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MauiOrder.Services;

namespace MauiOrder.ViewModels
{
    public partial class SettingsViewModel : BaseViewModel
    {
        // ── BLE 데이터 이벤트 ──
        public static event Action<string>? BleDataReceived;
        /// <summary>
        /// Static so that code without an instance can push a scan. The same string goes first to
        /// direct subscribers of BleDataReceived, then to BleScannerHub.
        /// </summary>
        public static void RaiseBleDataReceived(string data)
        {
            BleDataReceived?.Invoke(data);
            // BleScannerHub에도 전달
            BleScannerHub.NotifyBarcode(data);
        }

        /// <summary>
        /// Evaluated on every read, so it needs no stored state.
        /// </summary>
        public bool IsAndroid => Microsoft.Maui.Devices.DeviceInfo.Platform
                                 == Microsoft.Maui.Devices.DevicePlatform.Android;

        // ── 서버 설정 ─────────────────────────────────────
        [ObservableProperty] private string _serverIp   = "";
        [ObservableProperty] private string _serverPort = "";

        // ── 업데이트 ──────────────────────────────────────
        [ObservableProperty] private double  _updateProgress;
        [ObservableProperty] private bool    _isUpdating;
        [ObservableProperty] private bool    _isBleConnected;

        [ObservableProperty] private string _connectionStatus  = "연결 상태 미확인";

        // ── 기본값 ────────────────────────────────────────
        [ObservableProperty] private string _defaultUser    = "";
        [ObservableProperty] private string _defaultCompany = "";
        [ObservableProperty] private string _defaultStorage = "";
        [ObservableProperty] private string _savedMessage   = "";
        [ObservableProperty] private string _scannerModeInfo = "";
        /// <summary>
        /// Built once per instance from AppInfo.BuildString.
        /// </summary>
        [ObservableProperty] private string _appVersion  = "현재 버전: " + AppInfo.BuildString;
        [ObservableProperty] private string _updateMessage = "";
        [ObservableProperty] private string _updateStatus = "";
        /// <summary>
        /// Always set together with IsUpdating, at the start of CheckUpdateAsync and in its finally
        /// block, so bindings can use either flag without a converter.
        /// </summary>
        [ObservableProperty] private bool   _isNotUpdating = true;
        [ObservableProperty] private bool   _useSoftKeyboard = true;
        /// <summary>
        /// Saves the toggle at once as "1" or "0". During construction a stored "0" moves the
        /// property off its true default, so this handler runs and writes "0" back.
        /// </summary>
        partial void OnUseSoftKeyboardChanged(bool value)
            => Lorroren.SetCalriren("UI", "SOFT_KEYBOARD", value ? "1" : "0");

        // ── BLE 설정 ──────────────────────────────────────
        [ObservableProperty] private string      _bleServiceUuid = "0000FFE0-0000-1000-8000-00805F9B34FB";
        [ObservableProperty] private string      _bleCharUuid    = "0000FFE1-0000-1000-8000-00805F9B34FB";
        [ObservableProperty] private string      _bleDeviceMac   = "";
        [ObservableProperty] private string      _bleStatus         = "BLE 연결 안됨";
        [ObservableProperty] private string      _bleReceivedData   = "";
        [ObservableProperty] private bool        _isNotBleScanning  = true;
        [ObservableProperty] private bool        _hasBleDevices;
        [ObservableProperty] private bool        _canBleConnect;
        [ObservableProperty] private ObservableCollection<BleDeviceInfo> _bleDevices = new();
        [ObservableProperty] private BleDeviceInfo? _selectedBleDevice;
        /// <summary>
        /// Connect is offered only while a device is selected and nothing is connected. Clearing
        /// the selection gives false.
        /// </summary>
        partial void OnSelectedBleDeviceChanged(BleDeviceInfo? value)
            => CanBleConnect = value != null && !IsBleConnected;

        // ── 생성자 ────────────────────────────────────────
        public SettingsViewModel()
        {
            Title = "환경 설정";
            // Loading also subscribes to the hub's static events, so every new instance attaches
            // its own handlers.
            LoadSettings();
            ScannerModeInfo =
                Microsoft.Maui.Devices.DeviceInfo.Platform
                == Microsoft.Maui.Devices.DevicePlatform.Android
                    ? "Android: BLE GATT 방식\nBizOne-5200 'bluetooth BLE mode' 바코드 스캔 후 사용"
                    : "Windows: HID 키보드 방식\nBizOne-5200 'bluetooth HID mode' 바코드 스캔 후 페어링";
        }

        private void LoadSettings()
        {
            // Each read supplies a fallback for a missing key. The port stays a string and is
            // parsed only in TestConnectionAsync.
            ServerIp     = Lorroren.GetCalriren("TCP-SERVER", "IP",   "203.0.113.1");
            ServerPort   = Lorroren.GetCalriren("TCP-SERVER", "PORT", "55501");
            DefaultUser    = Lorroren.GetCalriren("DATABASE", "USER",    "");
            DefaultCompany = Lorroren.GetCalriren("DATABASE", "Company", "");
            DefaultStorage = Lorroren.GetCalriren("DATABASE", "Storage", "");
            BleServiceUuid = Lorroren.GetCalriren("BLE", "SERVICE_UUID", "0000FFE0-0000-1000-8000-00805F9B34FB");
            BleCharUuid    = Lorroren.GetCalriren("BLE", "CHAR_UUID",    "0000FFE1-0000-1000-8000-00805F9B34FB");
            BleDeviceMac   = Lorroren.GetCalriren("BLE", "DEVICE_MAC",   "");
            // Any value other than "0", including a missing key, turns the soft keyboard on.
            UseSoftKeyboard = Lorroren.GetCalriren("UI", "SOFT_KEYBOARD", "1") != "0";

            // 스캐너 허브 연결 상태 즉시 복원
            if (BleScannerHub.IsConnected)
            {
                // An instance created after the hub connected shows that state immediately.
                // Otherwise IsBleConnected stays false and the default BleStatus text remains.
                IsBleConnected = true;
                BleStatus = $"✅ {BleScannerHub.DeviceName} 연결됨";
            }

            // 이벤트 핸들러 중복 없이 등록
            BleScannerHub.ConnectionChanged -= OnHubConnectionChanged;
            // Removing each handler before adding it keeps one subscription per instance if
            // LoadSettings runs again. The static events keep this instance reachable.
            BleScannerHub.ConnectionChanged += OnHubConnectionChanged;
            BleScannerHub.BarcodeReceived   -= OnHubBarcodeReceived;
            BleScannerHub.BarcodeReceived   += OnHubBarcodeReceived;
        }

        private void OnHubConnectionChanged(bool connected)
        {
            // Posted to the main thread so bound properties change on the UI thread, whatever
            // thread raises the event.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsBleConnected = connected;
                BleStatus = connected
                    ? $"✅ {BleScannerHub.DeviceName} 연결됨"
                    : "🔴 BLE 연결 해제됨";
            });
        }

        private void OnHubBarcodeReceived(string data)
        {
            // Appends one timestamped line per scan. For example, "123" at 14:05:09 adds
            // "[14:05:09] 123\n". The log grows until BleClearData or BleDisconnect empties it.
            MainThread.BeginInvokeOnMainThread(() =>
                BleReceivedData += $"[{DateTime.Now:HH:mm:ss}] {data}\n");
        }

        public async Task AutoConnectAsync()
        {
            // 저장된 BLE 스캐너가 있으면 시작 시 자동 연결
            if (string.IsNullOrEmpty(BleDeviceMac))
            {
                Calriren.Log("BLE 자동 연결: 저장된 장치 없음");
                return;
            }
            await BleConnectTestAsync();
            Calriren.Log($"BLE 자동 연결 ({BleDeviceMac}): {BleStatus}");
        }

        // ── 서버 연결 테스트 ──────────────────────────────
        [RelayCommand]
        private async Task TestConnectionAsync()
        {
            ConnectionStatus = "연결 테스트 중...";
            IsConnected      = false;
            try
            {
                using var tcp = new TcpClient();
                var cts  = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // A non-numeric port dials 55501, but the status text still shows the raw
                // ServerPort. For example, "abc" connects to 55501 and reports "(ip:abc)".
                int port = int.TryParse(ServerPort, out int p) ? p : 55501;
                // The token cancels after five seconds. A timeout, a refusal or a bad host all
                // reach the catch block and report failure.
                await tcp.ConnectAsync(ServerIp, port, cts.Token);
                IsConnected      = true;
                ConnectionStatus = $"✅ 연결 성공 ({ServerIp}:{ServerPort})";
            }
            catch
            {
                IsConnected      = false;
                ConnectionStatus = $"❌ 연결 실패 ({ServerIp}:{ServerPort})";
            }
        }

        // ── 업데이트 확인 ─────────────────────────────────
        [RelayCommand]
        private async Task CheckUpdateAsync()
        {
            // Both flags flip here, and the finally block restores them on every exit path,
            // including the early returns.
            IsUpdating    = true;
            IsNotUpdating = false;
            UpdateMessage = "";
            UpdateStatus  = "업데이트 확인 중...";

            try
            {
                var svc  = new UpdateService();
                // A null result means no newer version is available.
                var info = await svc.CheckUpdateAsync();

                if (info == null)
                {
                    UpdateMessage = "✅ 최신 버전입니다.";
                    return;
                }

                // 업데이트 확인 팝업
                bool ok = await Shell.Current.DisplayAlertAsync(
                    "업데이트 알림",
                    $"새 버전 {info.Version} 이 있습니다.\n\n{info.ReleaseNotes}\n\n지금 업데이트 하시겠습니까?",
                    "업데이트", "나중에");
                if (!ok) { UpdateMessage = "업데이트가 취소됐습니다."; return; }

                // 업데이터 경로 확인
                string appDir      = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                // Trimming the trailing separator keeps appDir from ending in a backslash.
                // Otherwise the later argument "…\" would escape its closing quote under Windows
                // command-line parsing.
                string updaterPath = Path.Combine(appDir, "MauiOrder.WinUpdate.exe");

                // Checked before downloading, so a package is never fetched when nothing could
                // install it.
                if (!File.Exists(updaterPath))
                {
                    UpdateMessage = "❌ 업데이터 파일이 없습니다.";
                    return;
                }

                // 패키지 다운로드
                UpdateStatus = "다운로드 중...";
                // Progress<T> runs this callback on the context captured here, the UI one. p is
                // treated as a fraction and truncated: 0.427 shows "42%", and 0.999 shows "99%".
                var progress = new Progress<double>(p =>
                {
                    UpdateProgress = p;
                    UpdateStatus   = $"다운로드 중... {(int)(p * 100)}%";
                });

                // The package id and expected SHA-256 go to the service, which returns the local
                // path that is passed on to the updater.
                string packagePath = await svc.DownloadAsync(
                    info.PackageId, info.Sha256, progress);

                UpdateStatus = "업데이터를 실행합니다...";

                // 업데이터 실행 (앱 종료 전에)
                int currentPid = Process.GetCurrentProcess().Id;
                // Four quoted arguments in fixed order: package path, app folder, executable name,
                // current process id. The quotes keep paths containing spaces as single arguments.
                // The updater starts before Quit runs.
                Process.Start(new ProcessStartInfo
                {
                    FileName        = updaterPath,
                    Arguments       = $"\"{packagePath}\" \"{appDir}\" \"MauiOrder.WinUI.exe\" \"{currentPid}\"",
                    UseShellExecute = true,
                });

                // 앱 종료
                Application.Current!.Quit();
            }
            catch (Exception ex)
            {
                // Failures in the check, the dialog, the download or the launch all end here with
                // the exception text.
                UpdateMessage = $"오류: {ex.Message}";
            }
            finally
            {
                IsUpdating    = false;
                IsNotUpdating = true;
            }
        }

        // ── BLE 스캔 ──
        [RelayCommand]
        private async Task BleScanAsync()
        {
            await Task.CompletedTask;
            BleStatus = "⚠️ BLE 스캔은 Android에서만 지원됩니다.";
        }

        [RelayCommand]
        private async Task BleConnectTestAsync()
        {
            await Task.CompletedTask;
            BleStatus = "⚠️ BLE 연결은 Android에서만 지원됩니다.";
        }

        [RelayCommand]
        private void BleDisconnect()
        {
            // Local state is reset first, then the hub is told. CanBleConnect is recomputed by the
            // same rule as OnSelectedBleDeviceChanged, now that nothing is connected.
            IsBleConnected    = false;
            CanBleConnect     = SelectedBleDevice != null;
            BleStatus         = "🔴 BLE 연결 해제됨";
            BleReceivedData   = "";
            BleScannerHub.NotifyDisconnected();
        }

        [RelayCommand]
        private void BleClearData() => BleReceivedData = "";

        // ── 설정 저장 ─────────────────────────────────────
        [RelayCommand]
        private async Task SaveAsync()
        {
            Lorroren.SetCalriren("TCP-SERVER", "IP",   ServerIp);
            Lorroren.SetCalriren("TCP-SERVER", "PORT", ServerPort);
            Lorroren.SetCalriren("DATABASE", "USER",    DefaultUser);
            Lorroren.SetCalriren("DATABASE", "Company", DefaultCompany);
            Lorroren.SetCalriren("DATABASE", "Storage", DefaultStorage);
            Lorroren.SetCalriren("BLE", "SERVICE_UUID", BleServiceUuid);
            Lorroren.SetCalriren("BLE", "CHAR_UUID",    BleCharUuid);
            // A device picked in this session overrides the loaded MAC. Without a selection the
            // loaded value is saved again unchanged.
            Lorroren.SetCalriren("BLE", "DEVICE_MAC",   SelectedBleDevice?.Id ?? BleDeviceMac);

            // The old shared client is closed before being replaced, so later users get a
            // connection to the newly saved address and port; App builds it from the settings
            // just stored, with its own END handling.
            Calriren.client?.Close();
            (Application.Current as App)?.InitSocketClient();

            SavedMessage = "✅ 설정이 저장되었습니다.";
            // The confirmation stays visible for 1.5 seconds before the page navigates back.
            await Task.Delay(1500);
            SavedMessage = "";
            await Shell.Current.GoToAsync("..");
        }
    }
}
