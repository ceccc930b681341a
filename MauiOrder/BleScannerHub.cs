/*
 * Holds the Bluetooth scanner's connection state in static properties and relays connection
 * changes and scanned barcodes to subscribers, always raising the events on the main thread.
 */
namespace MauiOrder
{
    public static class BleScannerHub
    {
        // ── 연결 상태 ─────────────────────────────────────────
        public static bool   IsConnected  { get; private set; } = false;
        public static string DeviceName   { get; private set; } = "";
        public static string DeviceMac    { get; private set; } = "";

        // ── 이벤트 ────────────────────────────────────────────
        public static event Action<string>? BarcodeReceived;      // 바코드 수신
        public static event Action<bool>?   ConnectionChanged;    // 연결/해제

        // ── AlertPage 에서 호출 ───────────────────────────────
        public static void NotifyConnected(string name, string mac)
        {
            // A null name or mac is stored as an empty string, and state is set before the event
            // is queued, so handlers read current values.
            DeviceName = name ?? "";
            DeviceMac  = mac  ?? "";
            IsConnected = true;
            Lorroren.SetCalriren("UI", "SOFT_KEYBOARD", "0");
            MainThread.BeginInvokeOnMainThread(() => ConnectionChanged?.Invoke(true));
        }

        /// <summary>
        /// Only the flag is cleared; DeviceName and DeviceMac keep the last device's values.
        /// </summary>
        public static void NotifyDisconnected()
        {
            IsConnected = false;
            MainThread.BeginInvokeOnMainThread(() => ConnectionChanged?.Invoke(false));
        }

        // ── MainViewModel 에서 호출 (바코드 수신) ─────────────
        public static void NotifyBarcode(string data)
        {

            // Null, empty or whitespace-only data is dropped without raising BarcodeReceived.
            if (string.IsNullOrWhiteSpace(data)) return;
            MainThread.BeginInvokeOnMainThread(() => BarcodeReceived?.Invoke(data));
        }
    }
}
