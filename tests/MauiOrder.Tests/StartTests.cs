using MauiOrder.Views;
using Xunit;

namespace MauiOrder.Tests;

// Job 1: the host starts the app through MauiProgram.CreateMauiApp.
public class StartTests
{
    [Fact]
    public async Task Start_ShowsLoginBuildsClientForStoredAddressAndLogsAutoConnect()
    {
        string mac = Guid.NewGuid().ToString("N");
        await using var s = await AppSession.StartAsync(dir =>
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "preferences.json"),
                $$"""{"calriren_TCP-SERVER_IP":"127.0.0.1","calriren_BLE_DEVICE_MAC":"{{mac}}"}""");
        });

        Assert.Equal("//LoginPage", s.Route);
        Assert.IsType<LoginPage>(s.CurrentPage);
        string logDir = Path.Combine(s.DataDir, "log");
        await s.Until(() => Directory.Exists(logDir) && Directory.GetFiles(logDir).Any(f => File.ReadAllText(f).Contains(mac)));
    }
}

// Job 19: Lorroren's stored settings, daily log and picture folders, on the host's Essentials.
public class LorrorenTests
{
    [Fact]
    public async Task SettingsFallBackOnBlankLogSkipsRepeatsAndPictureFoldersAreLowercase()
    {
        await using var s = await AppSession.StartAsync();
        string a = "첫줄 " + Guid.NewGuid(), b = "둘째줄 " + Guid.NewGuid();
        var (blank, missing, lines, dir) = await s.Run(() =>
        {
            Lorroren.SetCalriren("UI", "TEST", "  ");
            Lorroren.Log(a);
            Lorroren.Log(a);
            Lorroren.Log(b);
            Lorroren.Log(a);
            string log = Directory.GetFiles(Path.Combine(s.DataDir, "log"), $"anorder_{DateTime.Now:yyyyMMdd}.log").Single();
            return (Lorroren.GetCalriren("UI", "TEST", "기본"), Lorroren.GetCalriren("UI", "NONE", "없음"),
                File.ReadAllLines(log).Where(l => l.Contains("줄 ")).Select(l => l[11..]).ToArray(), Lorroren.GetImageDir("SANG"));
        });
        Assert.Equal(("기본", "없음"), (blank, missing));
        Assert.Equal(new[] { a, b, a }, lines);
        Assert.Equal(Path.Combine(s.DataDir, "image", "sang"), dir);
        Assert.True(Directory.Exists(dir));
    }
}
