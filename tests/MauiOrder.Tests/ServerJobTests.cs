using MauiOrder.ViewModels;
using MauiOrder.Views;
using Xunit;

namespace MauiOrder.Tests;

// Job 2: login.
public class LoginTests
{
    [Fact]
    public async Task Login_GoesToMainPageWithUserCompanyAndStorageNames()
    {
        await using var fx = await ServerFixture.StartAsync();
        Assert.IsType<MainPage>(fx.App.CurrentPage);
        Assert.Equal(("이순신", "삼상사", "사창고"), (Calriren.UP_name, Calriren.Company_name, Calriren.Storage_name));
        Assert.Equal("OK", Calriren.UC_send);
    }

    [Fact]
    public async Task Login_WrongPasswordAndEmptyUser_Alert()
    {
        await using var fx = await ServerFixture.StartAsync(login: false);
        await fx.LoginAsync("lee", "wrong");
        Assert.Equal("로그인 실패", (await fx.App.NextAlert()).Title);
        await fx.LoginAsync("  ", "pw1");
        Assert.Equal("사용자명을 입력하세요.", (await fx.App.NextAlert()).Message);
        Assert.Equal("//LoginPage", fx.App.Route);
    }

    [Fact]
    public async Task Login_WithoutServer_Alert()
    {
        await using var s = await AppSession.StartAsync(AppSession.FreePort());
        var vm = await s.Run(() => (LoginViewModel)s.CurrentPage.BindingContext);
        await s.Run(() => { vm.UserId = "lee"; vm.Password = "pw1"; });
        await s.Press("로그인");
        Assert.StartsWith("서버에 연결되지 않았습니다.", (await s.NextAlert()).Message);
    }
}

// Job 3: the main screen.
public class MainScreenTests
{
    [Fact]
    public async Task Main_ConnectionUserLogButtonsAndExit()
    {
        await using var fx = await ServerFixture.StartAsync();
        var s = fx.App;
        var vm = await s.Run(() => (MainViewModel)s.CurrentPage.BindingContext);
        Assert.Equal("연결됨", vm.TcpStatusText);
        Assert.Contains("이순신  [삼상사 / 사창고]", vm.UserInfo);

        await s.Run(() => Calriren.client.SangDown("1", "m000", "main:img"));
        await s.Until(() => vm.LogText.Contains("<down> → main:img:OK") && vm.LogText.Contains("FILE → "));

        foreach (var (button, page) in new[] { ("주문배송조회", typeof(OrderPage)), ("재고 조정", typeof(SangJegPage)), ("포장 지도", typeof(OrderMapPage)) })
        {
            await s.Press(button);
            await s.Until(() => s.CurrentPage.GetType() == page);
            await s.Run(() => Shell.Current.GoToAsync(".."));
            await s.Until(() => s.CurrentPage is MainPage);
        }

        s.Answers.Enqueue(true);
        await s.Press("종료");
        Assert.Equal("프로그램을 종료하시겠습니까?", (await s.NextAlert()).Message);
        await s.Host.Quitted.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Main_ShowsDisconnectedWhenServerStops()
    {
        await using var fx = await ServerFixture.StartAsync();
        var vm = await fx.App.Run(() => (MainViewModel)fx.App.CurrentPage.BindingContext);
        await fx.Server.DisposeAsync();
        await fx.App.Until(() => vm.TcpStatusText == "연결 안됨");
    }
}

// Jobs 4, 15 and 16: what the server starts.
public class ServerCommandTests
{
    [Fact]
    public async Task End_AfterSettingsSave_ShowsNoticeAndQuits()
    {
        await using var fx = await ServerFixture.StartAsync(login: false);
        var s = fx.App;
        // Saving the settings rebuilds the client, which must still carry the app's END handling.
        await s.Press("설정");
        await s.Until(() => s.CurrentPage is SettingsPage);
        await s.Run(() => ((SettingsViewModel)s.CurrentPage.BindingContext).SaveCommand.ExecuteAsync(null));
        await s.Until(() => s.CurrentPage is LoginPage && Calriren.client.IsConnected);
        await fx.LoginAsync("lee", "pw1");
        await s.Until(() => s.CurrentPage is MainPage);
        fx.Server.End();
        await fx.App.Host.Quitted.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("서버 종료 명령을 수신했습니다.", fx.App.Alerts.Select(a => a.Message));
    }

    [Fact]
    public async Task Pull_StoresTheClientsPictureOrPrintsItsError()
    {
        await using var fx = await ServerFixture.StartAsync();
        byte[] picture = Enumerable.Range(0, 30_000).Select(i => (byte)(i * 7)).ToArray();
        await fx.App.Run(() => File.WriteAllBytes(Path.Combine(Lorroren.GetImageDir("SANG"), "s00005_m000.jpg"), picture));

        fx.Server.Pull("SANG", "00005", "m000");
        string stored = Path.Combine(fx.Server.FilesDir, "s00005_m000.jpg");
        await fx.App.Until(() => fx.Logged("FILE F s00005_m000.jpg"));
        Assert.Equal(picture, File.ReadAllBytes(stored));

        fx.Server.Pull("SANG", "00006", "m000");
        await fx.App.Until(() => fx.Logged("FILE E SANG 00006 m000 상품이미지 존재안함"));
    }

    [Fact]
    public async Task Who_GetsEachClientsIdentityLine()
    {
        await using var fx = await ServerFixture.StartAsync();
        fx.Server.Who();
        await fx.App.Until(() => fx.Logged("WHO: STORAGE OK socket 1.5.6 Ta71 이순신"));
    }
}
