using MauiOrder.ViewModels;
using OrderServer;

namespace MauiOrder.Tests;

/// <summary>
/// The order server's stand-in in-process on a free loopback port with a fresh data folder, the
/// app started against it, and a user of the test's own logged in.
/// </summary>
public sealed class ServerFixture : IAsyncDisposable
{
    public Server Server { get; }
    public List<string> ServerLog { get; }
    public AppSession App { get; private set; } = null!;

    private ServerFixture(Server server, List<string> log) => (Server, ServerLog) = (server, log);

    public static async Task<ServerFixture> StartAsync(bool login = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "mauiorder-server", Guid.NewGuid().ToString("N"));
        var log = new List<string>();
        var server = Server.Start(dir, 0, line => { lock (log) log.Add(line); });
        var fx = new ServerFixture(server, log);
        server.Execute("insert into users values (71, 'lee', 'pw1', '이순신', 'B')");
        server.Execute("insert into company values (3, '삼상사')");
        server.Execute("insert into storage values (4, '사창고')");
        fx.App = await AppSession.StartAsync(server.Port);
        await fx.App.Until(() => Calriren.client.IsConnected);
        if (login)
        {
            await fx.LoginAsync("lee", "pw1");
            await fx.App.Until(() => fx.App.CurrentPage is MauiOrder.Views.MainPage);
        }
        return fx;
    }

    public async Task LoginAsync(string user, string password)
    {
        var vm = await App.Run(() => (LoginViewModel)App.CurrentPage.BindingContext);
        await App.Run(() => { vm.UserId = user; vm.Password = password; vm.Company = "3"; vm.Storage = "4"; });
        await App.Press("로그인");
    }

    /// <summary>Opens a page as the shell does and hands back its view model.</summary>
    public async Task<T> Open<T>(string route) where T : class
    {
        await App.Run(() => Shell.Current.GoToAsync(route));
        await App.Until(() => App.CurrentPage?.BindingContext is T);
        await App.Host.LayoutAsync();
        return await App.Run(() => (T)App.CurrentPage.BindingContext);
    }

    /// <summary>Types into the page's entry (the first with that placeholder) and presses Enter.</summary>
    public Task Enter(string placeholder, string text) => App.Run(() =>
    {
        var entry = AppSession.Views<Entry>(App.CurrentPage, e => e.Placeholder == placeholder).First();
        entry.Text = text;
        ((IEntryController)entry).SendCompleted();
    });

    /// <summary>The texts of the labels an item template shows for this row.</summary>
    public Task<List<string>> TemplateTexts(object row) => App.Run(() =>
    {
        var list = AppSession.Views<CollectionView>(App.CurrentPage, c => c.ItemsSource is System.Collections.IEnumerable items
            && items.Cast<object>().Contains(row)).First();
        var view = (View)list.ItemTemplate.CreateContent();
        view.BindingContext = row;
        return AppSession.Views<Label>(view).Select(l => l.Text ?? "").ToList();
    });

    public object? Db(string sql, params (string Name, object? Value)[] args) => Server.Scalar(sql, args);

    public bool Logged(string text)
    {
        lock (ServerLog) return ServerLog.Any(l => l.Contains(text));
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        await Server.DisposeAsync();
        try { Directory.Delete(Server.DataDir, true); } catch { }
    }
}
