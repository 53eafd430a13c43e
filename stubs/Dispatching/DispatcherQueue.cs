/*
 * Stand-in for the Windows App SDK dispatcher (Microsoft.UI.Dispatching), which exists only on
 * Windows. It holds just the members DataHub uses, so src/Core builds and runs in the tests on
 * Linux. The timer really ticks: a System.Threading.Timer raises Tick on the thread pool every
 * Interval, one tick at a time. Compiled into the test build only, never into src/.
 */
namespace Microsoft.UI.Dispatching;

public sealed class DispatcherQueue
{
    public static DispatcherQueue GetForCurrentThread() => new();

    public DispatcherQueueTimer CreateTimer() => new();
}

public sealed class DispatcherQueueTimer
{
    private System.Threading.Timer? timer;
    private readonly object gate = new();

    private TimeSpan interval = TimeSpan.FromSeconds(1);

    // Like the real timer: a new Interval set while it runs takes effect at once.
    public TimeSpan Interval
    {
        get => interval;
        set { interval = value; timer?.Change(value, value); }
    }

    public event Action<DispatcherQueueTimer, object>? Tick;

    public void Start()
    {
        timer?.Dispose();
        timer = new System.Threading.Timer(_ => { lock (gate) Tick?.Invoke(this, new object()); }, null, Interval, Interval);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }
}
