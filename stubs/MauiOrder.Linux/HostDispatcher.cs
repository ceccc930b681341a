/*
 * Stand-in for the platform's UI thread: one main thread that runs posted and delayed work in
 * order, with timers, and a SynchronizationContext so awaits return to it. DispatcherProvider hands
 * it to MAUI, and through it MainThread.
 */
using Microsoft.Maui.Dispatching;

namespace MauiOrder.Linux;

public sealed class HostDispatcher : IDispatcher
{
    private readonly object _lock = new();
    private readonly PriorityQueue<Action, (DateTime Due, long Seq)> _queue = new();
    private readonly Thread _thread;
    private long _seq;
    private bool _stopped;

    public HostDispatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_lock)
        {
            if (_stopped) return false;
            _queue.Enqueue(action, (DateTime.UtcNow + delay, _seq++));
            Monitor.Pulse(_lock);
        }
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs func on the main thread and hands back its result.</summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = Dispatch(async () =>
        {
            try { tcs.SetResult(await func().ConfigureAwait(false)); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        if (!queued) tcs.SetException(new InvalidOperationException("the app has quit"));
        return tcs.Task;
    }

    public void Stop()
    {
        lock (_lock) { _stopped = true; Monitor.Pulse(_lock); }
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        while (true)
        {
            Action action;
            lock (_lock)
            {
                while (true)
                {
                    if (_stopped) return;
                    if (_queue.TryPeek(out _, out var key))
                    {
                        var wait = key.Due - DateTime.UtcNow;
                        if (wait <= TimeSpan.Zero) { action = _queue.Dequeue(); break; }
                        Monitor.Wait(_lock, wait);
                    }
                    else Monitor.Wait(_lock);
                }
            }
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("[main] " + ex); }
        }
    }

    private sealed class Context(HostDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!dispatcher.IsDispatchRequired) d(state);
            else dispatcher.InvokeAsync(() => { d(state); return Task.FromResult(0); }).Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private long _generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            IsRunning = true;
            Schedule(Interlocked.Increment(ref _generation));
        }

        public void Stop()
        {
            IsRunning = false;
            Interlocked.Increment(ref _generation);
        }

        private void Schedule(long generation) => dispatcher.DispatchDelayed(Interval, () =>
        {
            if (!IsRunning || generation != Interlocked.Read(ref _generation)) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == Interlocked.Read(ref _generation))
                Schedule(generation);
        });
    }

    /// <summary>Hands the current host's dispatcher to MAUI, whatever thread asks.</summary>
    public sealed class Provider : IDispatcherProvider
    {
        public static readonly Provider Instance = new();
        public HostDispatcher? Current { get; set; }
        public IDispatcher? GetForCurrentThread() => Current;
    }
}
