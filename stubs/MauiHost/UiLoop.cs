// Stand-in for the MAUI platform host: the UI thread (a SynchronizationContext the host pumps) and its dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

/// <summary>The UI thread: work posted to it (async continuations, dispatches) runs when the host pumps.</summary>
public sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback cb, object? state)> queue = new();
    internal readonly int ThreadId = Environment.CurrentManagedThreadId;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Environment.CurrentManagedThreadId == ThreadId) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Post(s => { try { d(s); } finally { done.Set(); } }, state);
        done.Wait();
    }
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs queued work until cond() holds or the time is out; returns cond().</summary>
    public bool PumpUntil(Func<bool> cond, int timeoutMs = 5000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!cond())
        {
            var left = end - Environment.TickCount64;
            if (left <= 0) return cond();
            if (queue.TryTake(out var item, (int)Math.Min(left, 20))) Run(item);
        }
        return true;
    }

    /// <summary>Runs what is queued, and what that queues, until the queue stays empty for idleMs.</summary>
    internal void Drain(int idleMs = 50)
    {
        while (queue.TryTake(out var item, idleMs)) Run(item);
    }

    void Run((SendOrPostCallback cb, object? state) item)
    {
        try { item.cb(item.state); }
        catch (Exception ex) { Console.WriteLine($"! Erreur : {ex.GetType().Name}: {ex.Message}"); }
    }
}

sealed class LoopDispatcher(UiLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != loop.ThreadId;
    public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    { _ = Task.Delay(delay).ContinueWith(_ => loop.Post(_ => action(), null)); return true; }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    sealed class LoopTimer(LoopDispatcher d) : IDispatcherTimer
    {
        Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;
        public void Start() => timer = new Timer(_ => d.Dispatch(() => { Tick?.Invoke(this, EventArgs.Empty); if (!IsRepeating) Stop(); }),
            null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop() { timer?.Dispose(); timer = null; }
    }
}

/// <summary>As on the platforms, only the UI thread has a dispatcher.</summary>
sealed class LoopDispatcherProvider(UiLoop loop) : IDispatcherProvider
{
    readonly LoopDispatcher dispatcher = new(loop);
    public IDispatcher? GetForCurrentThread() => Environment.CurrentManagedThreadId == loop.ThreadId ? dispatcher : null;
}
