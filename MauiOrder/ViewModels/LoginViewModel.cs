/*
 * Backs the login screen: the constructor fills the user, company and storage codes through
 * Lorroren.GetCalriren, starts a one-second clock and registers for messages. LoginAsync checks the
 * input, saves the codes and sends the credentials through Calriren.client, but it does not decide the
 * outcome. The reply arrives later in OnMsgReceived under the tag "NAME", which either navigates
 * to the main page or shows a failure alert. Both a successful login and Cleanup stop the timer
 * and unregister the message handler.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace MauiOrder.ViewModels
{
    public partial class LoginViewModel : BaseViewModel
    {
        [ObservableProperty] private string _userId = "";
        [ObservableProperty] private string _password = "";
        [ObservableProperty] private string _company = "";
        [ObservableProperty] private string _storage = "";
        [ObservableProperty] private string _dateTime = "";
        [ObservableProperty] private string _loginStatus = "";

        /// <summary>
        /// Kept in a field so it can be stopped on a successful login or in Cleanup.
        /// </summary>
        private System.Timers.Timer? _clockTimer;

        public LoginViewModel()
        {
            Title = "AnOrder 로그인";
            LoadSettings();
            StartClock();
            RegisterMsg();   // NAME.cs 응답 수신
        }

        // ================================================================
        // 설정값 불러오기
        // ================================================================
        public void LoadSettings()
        {
            UserId  = Lorroren.GetCalriren("DATABASE", "USER",    "");
            Company = Lorroren.GetCalriren("DATABASE", "Company", "");
            Storage = Lorroren.GetCalriren("DATABASE", "Storage", "");
        }

        // ================================================================
        // 실시간 시계
        // ================================================================
        private void StartClock()
        {
            // Filled at once so the clock is not blank during the first second before the timer
            // fires.
            DateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            _clockTimer = new System.Timers.Timer(1000);
            _clockTimer.Elapsed += (s, e) =>
            {
                // Elapsed runs off the UI thread, so the bound property is updated on the main
                // thread.
                MainThread.BeginInvokeOnMainThread(() =>
                    DateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            };
            _clockTimer.Start();
        }

        // ================================================================
        // 로그인 버튼
        // 서버 연결 실패 시 경고 메시지 표시
        // ================================================================
        [RelayCommand]
        private async Task LoginAsync()
        {
            // The user name is checked before the password, and whitespace-only input counts as
            // empty. Either failure returns before anything is saved or sent.
            if (string.IsNullOrWhiteSpace(UserId))
            {
                await AlertAsync("알림", "사용자명을 입력하세요.");
                return;
            }
            if (string.IsNullOrWhiteSpace(Password))
            {
                await AlertAsync("알림", "암호를 입력하세요.");
                return;
            }

            // 회사/창고 저장
            Calriren.Company = Calriren.Int32(Company);
            Calriren.Storage = Calriren.Int32(Storage);
            // These values are what LoadSettings restores on the next launch. The password is
            // never written.
            Lorroren.SetCalriren("DATABASE", "USER",    UserId);
            Lorroren.SetCalriren("DATABASE", "Company", Company);
            Lorroren.SetCalriren("DATABASE", "Storage", Storage);

            LoginStatus = "로그인 중...";
            // IsBusy is cleared either on a send failure just below or when the reply reaches
            // OnMsgReceived.
            IsBusy = true;

            // client 연결 여부 확인
            if (Calriren.client == null || Calriren.client.LOGIN(UserId, Password, "login:send") == false)
            {
                // Reached when there is no client or LOGIN returns false. A true result only means
                // the request went out, and the method then ends without navigating.
                IsBusy      = false;
                LoginStatus = "";
                await AlertAsync("알림", "서버에 연결되지 않았습니다.\n잠시 후 다시 시도하세요.");
                return;
            }
        }

        // ================================================================
        // 설정 버튼
        // ================================================================
        [RelayCommand]
        private async Task GoSettingsAsync()
        {
            await Shell.Current.GoToAsync("SettingsPage");
        }

        // ================================================================
        // 종료
        // ================================================================
        [RelayCommand]
        private void Exit()
        {
            Calriren.client?.Close();
            Application.Current?.Quit();
        }

        // ================================================================
        // NAME.cs 응답 수신
        // ================================================================
        protected override void OnMsgReceived(string gu, string msg)
        {
            // Messages with any other tag are ignored by this screen.
            if (gu != "NAME") return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                IsBusy = false;
                // A reply such as "OK:..." gives "OK" as parts[0]. Any other first field,
                // including a reply with no colon, is treated as a failed login.
                var parts = msg.Split(':');

                if (parts[0] == "OK")
                {
                    // The clock is stopped and the handler unregistered before moving to the
                    // absolute route //MainPage, so this view model no longer reacts to later
                    // "NAME" messages.
                    _clockTimer?.Stop();
                    UnregisterMsg();
                    await Shell.Current.GoToAsync("//MainPage");
                }
                else
                {
                    LoginStatus = "";
                    await AlertAsync("로그인 실패",
                        "사용자명 및 암호를 확인하세요.");
                }
            });
        }

        // ================================================================
        // 리소스 해제
        // ================================================================
        public void Cleanup()
        {
            // Repeats the teardown from the success path for when the screen is left without
            // logging in.
            _clockTimer?.Stop();
            UnregisterMsg();
        }
    }
}
