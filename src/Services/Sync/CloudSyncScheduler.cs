/*
 * Shares one cloud client and lets only one piece of cloud work run at a time: the timer's syncs
 * and anything passed to ExclusiveAsync. Tick is raised on the dispatcher thread, and both paths
 * test and set _running before their first await, so on that thread one run never starts inside
 * another. Work that arrives while busy or after disposal is skipped, not queued. The client is
 * built on first use and disposed with the scheduler.
 */
using System.Windows.Threading;
using IxroVio.Data;

namespace IxroVio.Services.Sync;

/// <summary>
/// Owns the shared cloud client and makes sure only one sync runs at a time. Its timer ticks every
/// 5 minutes once running; <see cref="Start"/> and <see cref="Nudge"/> currently do nothing.
/// </summary>
public sealed class CloudSyncScheduler : IDisposable
{
    private readonly AppDatabase _db;

    /// <summary>
    /// Each tick runs a sync through RunAsync; a tick that lands during a run is dropped.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Null until first needed, and null again after Dispose.
    /// </summary>
    private CloudClient? _cloud;

    /// <summary>
    /// The one guard shared by RunAsync and ExclusiveAsync.
    /// </summary>
    private bool _running;

    private bool _disposed;

    public CloudSyncScheduler(AppDatabase db)
    {
        _db = db;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // Nothing awaits this handler, so RunAsync catches every exception itself.
        _timer.Tick += async (_, _) => await RunAsync();
    }

    /// <summary>True while a sync is on the wire; a second one never starts while the first is.</summary>
    public bool Busy => _running;

    /// <summary>Currently a no-op.</summary>
    public void Start()
    {
    }

    /// <summary>Currently a no-op.</summary>
    public void Nudge()
    {
    }

    /// <summary>
    /// Runs <paramref name="what"/> on the shared client on its own, so a caller that must not interleave with
    /// a background sync (replacing the whole database from a backup, for one) gets exclusivity without the
    /// scheduler ever having to know what that work is. New syncs started while this runs are simply skipped.
    /// <paramref name="ifBusy"/> is handed back instead, without running anything, when a sync is already
    /// running or the scheduler has been disposed.
    /// </summary>
    public async Task<T> ExclusiveAsync<T>(Func<CloudClient, Task<T>> what, T ifBusy = default!)
    {
        // Checking _disposed first keeps Client from building a new client after Dispose.
        if (_disposed || _running) return ifBusy;
        _running = true;
        try
        {
            return await what(Client());
        }
        finally
        {
            // Cleared in finally, so work that throws still frees the scheduler while its
            // exception reaches the caller.
            _running = false;
        }
    }

    public void Stop() => _timer.Stop();

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup, so a second Dispose and later ExclusiveAsync calls return early.
        _disposed = true;
        _timer.Stop();
        _cloud?.Dispose();
        _cloud = null;
    }

    private async Task RunAsync()
    {
        // A guest computer gets a failed outcome from SyncAsync rather than an exception, so
        // unconnected ticks pass quietly.
        if (_running) return;
        _running = true;
        try
        {
            await Client().SyncAsync();
        }
        catch
        {
            /* Offline is the normal case for a till; the next tick simply tries again. */
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>The shared client, so a manual sync and the scheduler never race two waterlines apart.</summary>
    private CloudClient Client() => _cloud ??= new CloudClient(_db);

    /// <summary>Whether this computer is connected to a cloud server at all.</summary>
    private bool Connected() => Client().IsConnected;
}
