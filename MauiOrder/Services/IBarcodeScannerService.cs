namespace MauiOrder.Services
{
    // 바코드 스캐너 서비스 (플랫폼별 구현)
    public interface IBarcodeScannerService
    {
        event Action<string>? BarcodeReceived;
        event Action<bool>? ConnectionChanged;
        bool IsConnected { get; }
        Task ConnectAsync();
        Task DisconnectAsync();
    }
}
