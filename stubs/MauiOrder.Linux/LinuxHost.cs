/*
 * Stand-in for the platform's application host (the WinUI head's App on Windows): installs the
 * dispatcher and Essentials services, builds the app through MauiOrder.WinUI's
 * MauiProgram.CreateMauiApp, opens its window (1024×768), gives the window, the Shell and each page it shows a handler over
 * the app's services, lays the shown page out, raises the window's lifecycle (Created/Activated
 * start the app, Deactivated/Stopped put it to sleep), answers alerts and ends when the app quits.
 * The console shows the route after each navigation and every alert.
 */
using MauiOrder.WinUI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace MauiOrder.Linux;

public sealed class LinuxHost
{
    private const string AlertServiceKey = "Microsoft.Maui.Controls.DisplayAlert";

    private readonly TaskCompletionSource _quit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private MauiContext _context = null!;

    public HostDispatcher Dispatcher { get; } = new();
    public string DataDir { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;

    /// <summary>Answers each alert; a console run answers with the cancel button (false).</summary>
    public Func<AlertArguments, bool> AlertAnswer { get; set; } = _ => false;
    public List<AlertArguments> Alerts { get; } = new();
    public Action<string> Output { get; set; } = Console.WriteLine;

    /// <summary>Completes when the app quits.</summary>
    public Task Quitted => _quit.Task;

    private LinuxHost(string dataDir) => DataDir = Path.GetFullPath(dataDir);

    public static async Task<LinuxHost> StartAsync(string dataDir, Action<LinuxHost>? configure = null)
    {
        var host = new LinuxHost(dataDir);
        configure?.Invoke(host);
        HostDispatcher.Provider.Instance.Current = host.Dispatcher;
        DispatcherProvider.SetCurrent(HostDispatcher.Provider.Instance);
        await host.Dispatcher.InvokeAsync(() => { host.Open(); return Task.FromResult(0); });
        return host;
    }

    /// <summary>Runs func on the main thread, as the platform runs UI work.</summary>
    public Task<T> RunAsync<T>(Func<Task<T>> func) => Dispatcher.InvokeAsync(func);
    public Task<T> RunAsync<T>(Func<T> func) => Dispatcher.InvokeAsync(() => Task.FromResult(func()));
    public Task RunAsync(Action action) => Dispatcher.InvokeAsync(() => { action(); return Task.FromResult(0); });

    private void Open()
    {
        Directory.CreateDirectory(DataDir);
        Essentials.Install(DataDir, 1024, 768);
        if (Lorroren.GetCalriren("TCP-SERVER", "IP", "") == "")
        {
            // A new folder points the client at this machine, never at the addresses in the code.
            Lorroren.SetCalriren("TCP-SERVER", "IP", "127.0.0.1");
            Lorroren.SetCalriren("TCP-SERVER", "PORT", "55501");
        }

        MauiApp = MauiProgram.CreateMauiApp();
        _context = new MauiContext(new AlertServices(MauiApp.Services, this));

        Application = (Application)MauiApp.Services.GetRequiredService<IApplication>();
        SetHandler(Application, new HostElementHandler(new CommandMapper<IApplication, IElementHandler>
        {
            ["Terminate"] = (_, _, _) => Quit(),
        }));

        Window = (Window)((IApplication)Application).CreateWindow(new ActivationState(_context));
        SetHandler(Window, new HostElementHandler());
        Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Shell.CurrentState)) return;
            Output("[route] " + Shell.CurrentState?.Location);
            Dispatcher.Dispatch(ShowCurrentPage);
        };
        ShowCurrentPage();

        IWindow window = Window;
        window.Created();
        window.Activated();
        Output("[route] " + Shell.CurrentState?.Location);
    }

    /// <summary>App going to sleep, as when the window is minimised.</summary>
    public Task SleepAsync() => RunAsync(() =>
    {
        IWindow window = Window;
        window.Deactivated();
        window.Stopped();
    });

    private void Quit()
    {
        try { ((IWindow)Window).Destroying(); } catch { }
        Dispatcher.Stop();
        _quit.TrySetResult();
    }

    /// <summary>
    /// The platform creates the current ShellContent's page when it is shown: here that page and
    /// every pushed page get handlers and are laid out at the window's size.
    /// </summary>
    private void ShowCurrentPage()
    {
        if (Shell.Handler == null) AttachTree(Shell);
        var section = Shell.CurrentItem?.CurrentItem;
        var content = section?.CurrentItem;
        if (content == null) return;
        var root = (Page)((IShellContentController)content).GetOrCreateContent();
        foreach (var page in section!.Stack.Where(p => p != null).Prepend(root))
        {
            AttachTree(page!);
            IView view = page!;
            view.Measure(Window.Width, Window.Height);
            view.Arrange(new Rect(0, 0, Window.Width, Window.Height));
        }
    }

    private void AttachTree(Element element)
    {
        if (element.Handler == null)
            SetHandler(element, element is IView ? new HostViewHandler() : new HostElementHandler());
        if (element is IVisualTreeElement tree)
            foreach (var child in tree.GetVisualChildren().OfType<Element>())
                AttachTree(child);
    }

    /// <summary>Lays the shown page out again, as the platform does after its content changes.</summary>
    public Task LayoutAsync() => RunAsync(ShowCurrentPage);

    private void SetHandler(Element element, IElementHandler handler)
    {
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        lock (Alerts) Alerts.Add(args);
        bool answer = AlertAnswer(args);
        Output($"[alert] {args.Title}: {args.Message} [{args.Accept}/{args.Cancel}] → " +
               (answer ? args.Accept : args.Cancel));
        return Task.FromResult(answer);
    }

    /// <summary>The app's services, plus the alert service the window's alert manager asks for.</summary>
    private sealed class AlertServices(IServiceProvider inner, LinuxHost host) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            AlertServiceKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? new Func<Page, AlertArguments, Task<bool>>(host.ShowAlert)
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");
    }
}
