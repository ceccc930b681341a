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
        Assert.NotNull(Calriren.client);
        string logDir = Path.Combine(s.DataDir, "log");
        await s.Until(() => Directory.Exists(logDir) && Directory.GetFiles(logDir).Any(f => File.ReadAllText(f).Contains(mac)));
    }
}
