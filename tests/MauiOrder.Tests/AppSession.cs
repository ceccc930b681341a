using MauiOrder.Linux;
using Microsoft.Maui.Controls.Internals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MauiOrder.Tests;

/// <summary>
/// One run of the app on the Linux host with a fresh data folder; alerts are answered from a
/// queue (empty queue: the cancel button), and the run ends with the client closed.
/// </summary>
public sealed class AppSession : IAsyncDisposable
{
    public LinuxHost Host { get; }
    public string DataDir => Host.DataDir;
    public Queue<bool> Answers { get; } = new();

    private AppSession(LinuxHost host) => Host = host;

    public static async Task<AppSession> StartAsync(Action<string>? prepare = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "mauiorder-tests", Guid.NewGuid().ToString("N"));
        prepare?.Invoke(dir);
        AppSession? session = null;
        var host = await LinuxHost.StartAsync(dir, h =>
        {
            h.Output = _ => { };
            h.AlertAnswer = _ => session!.Answers.Count > 0 && session.Answers.Dequeue();
        });
        session = new AppSession(host);
        return session;
    }

    /// <summary>A listener on a free loopback port.</summary>
    public static System.Net.Sockets.TcpListener Listen(out int port)
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        Listen(out int port).Stop();
        return port;
    }

    /// <summary>The app on a data folder that points it at this port on this machine.</summary>
    public static Task<AppSession> StartAsync(int port) => StartAsync(dir =>
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "preferences.json"),
            $$"""{"calriren_TCP-SERVER_IP":"127.0.0.1","calriren_TCP-SERVER_PORT":"{{port}}"}""");
    });

    public Page CurrentPage => Host.Shell.CurrentPage;
    public string Route => Host.Shell.CurrentState.Location.ToString();
    public IReadOnlyList<AlertArguments> Alerts => Host.Alerts;

    public Task<T> Run<T>(Func<T> func) => Host.RunAsync(func);
    public Task<T> Run<T>(Func<Task<T>> func) => Host.RunAsync(func);
    public Task Run(Action action) => Host.RunAsync(action);
    public Task Run(Func<Task> func) => Host.RunAsync(async () => { await func().ConfigureAwait(false); return 0; });

    /// <summary>Waits, checking on the main thread, until the condition holds.</summary>
    public async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Run(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(25);
        }
    }

    public async Task<TPage> GoTo<TPage>(string route) where TPage : Page
    {
        await Run(() => Host.Shell.GoToAsync(route));
        await Until(() => CurrentPage is TPage);
        await Host.LayoutAsync();
        return await Run(() => (TPage)CurrentPage);
    }

    private int _alertsRead;

    /// <summary>The first alert not yet read, waiting for it if need be.</summary>
    public async Task<AlertArguments> NextAlert(int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            lock (Alerts)
                if (Alerts.Count > _alertsRead) return Alerts[_alertsRead++];
            if (DateTime.UtcNow > end) throw new TimeoutException("no alert");
            await Task.Delay(25);
        }
    }

    /// <summary>The page's views of type T (in visual-tree order) that match.</summary>
    public static IEnumerable<T> Views<T>(Element root, Func<T, bool>? match = null) where T : Element
    {
        if (root is T t && (match == null || match(t))) yield return t;
        if (root is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<Element>())
                foreach (var found in Views(child, match))
                    yield return found;
    }

    /// <summary>Presses the page's button with this text, as a person would.</summary>
    public Task Press(string text) => Run(() =>
        ((IButtonController)Views<Button>(CurrentPage, b => b.Text == text).First()).SendClicked());

    public async ValueTask DisposeAsync()
    {
        if (!Host.Quitted.IsCompleted)
        {
            await Run(() => Calriren.client?.Close());
            await Run(() => Application.Current?.Quit());
        }
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
