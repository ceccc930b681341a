/*
 * Builds the server client from stored settings when the app object is created, starts an
 * automatic connection once the app starts, and quits after a notice when the client reports END
 * while Calriren.UC_send is "OK". The window hosts the AppShell from the service container, and going
 * to sleep triggers the BLE disconnect command.
 */
using MauiOrder.ViewModels;

namespace MauiOrder
{
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        private readonly IServiceProvider _services;
        private readonly SettingsViewModel _settingsVm;

        public App(IServiceProvider services, SettingsViewModel settingsVm)
        {
            InitializeComponent();
            _services = services;
            _settingsVm = settingsVm;
            // The client is created here so it exists before OnStart begins the automatic
            // connection.
            InitSocketClient();

        }

        internal void InitSocketClient()
        {
            string ip = Lorroren.GetCalriren("TCP-SERVER", "IP", "192.168.0.111");
            string port = Lorroren.GetCalriren("TCP-SERVER", "PORT", "55501");

            Calriren.client = new Client(ip, port);
            Calriren.client.MsgEvent += OnAppMsgEvent;


        }
        protected override void OnStart()
        {
            base.OnStart();
            // The task is discarded rather than awaited, so SafeAutoConnectAsync must catch every
            // exception itself; it only logs the message.
            _ = SafeAutoConnectAsync();
        }
        private async Task SafeAutoConnectAsync()
        {
            try
            {
                await _settingsVm.AutoConnectAsync();
            }
            catch (Exception ex)
            {
                Calriren.Log("AutoConnect 오류: " + ex.Message);
            }
        }
        private void OnAppMsgEvent(string gu, string msg)
        {
            if (gu == "END" && Calriren.UC_send == "OK")
            {


                // 메인 스레드에서 UI 작업 수행
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Only the first window is used; with no window the alert is skipped and the
                    // app quits at once.
                    Page? currentPage = Windows.Count > 0 ? Windows[0].Page : null;
                    if (currentPage != null)
                    {
                        // Awaiting the alert holds off Quit until the user dismisses it.
                        await currentPage.DisplayAlertAsync("알림", "서버 종료 명령을 수신했습니다.", "확인");

                    }
                    // 애플리케이션 종료



                    Application.Current?.Quit();
                });

            }
        }
        protected override Window CreateWindow(IActivationState? activationState)
            => new Window(_services.GetRequiredService<AppShell>())
            {
                Title = "Order",
                Width = 1024,
                Height = 768,
                MinimumWidth = 800,
                MinimumHeight = 600,
            };

        protected override void OnSleep()
        {
            // 화면이 꺼지거나 앱이 백그라운드로 — BLE 연결 해제 (배터리 절약)
            var vm = Handler?.MauiContext?.Services
                        .GetService<MauiOrder.ViewModels.SettingsViewModel>();
            // If Handler or its MauiContext is null, vm is null and no disconnect runs.
            vm?.BleDisconnectCommand.Execute(null);
            base.OnSleep();
        }
    }
}
