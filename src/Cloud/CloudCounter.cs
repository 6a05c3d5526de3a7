/*
 * Sends every save on this counter to the server and pulls other counters' sales on a 45-second
 * background timer. StartWith stops the previous counter's timer, builds a new one, hands its
 * ExchangeNow to BookGate, starts the timer and only then becomes Current. ExchangeNow blocks its
 * caller until the server answers or CloudBooks.Wait runs out, while PullNowAsync runs
 * asynchronously and skips a call that arrives mid-pull. Both report through Heard, which keeps
 * LastHeard and Offline and raises StateChanged.
 */
using System.Text.Json.Nodes;
using System.Windows.Threading;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio.Cloud;

internal sealed class CloudCounter
{
    /// <summary>Forty-five seconds. Short enough that a phone sale shows here while the shop is watching, long enough that a busy shop's requests are few.</summary>
    internal static readonly TimeSpan PullEvery = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Set only by StartWith, so it is null until the first start and afterwards always the most
    /// recently started counter.
    /// </summary>
    public static CloudCounter Current { get; private set; }

    private readonly AppDatabase _db;
    /// <summary>
    /// Shared by saves and pulls; the tuple's unreachable flag, not ok, decides whether the counter
    /// counts as offline.
    /// </summary>
    private readonly Func<JsonObject, Task<(bool ok, JsonObject body, string error, bool unreachable)>> _exchange;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set for the length of a pull, so a tick or a manual call that arrives before the previous
    /// pull finishes returns 0 instead of starting a second pull on the same database.
    /// </summary>
    private bool _pulling;

    /// <summary>The last pull could not reach the server, so the screen is showing what was last received.</summary>
    public bool Offline { get; private set; }

    /// <summary>When the server last answered.</summary>
    public DateTime? LastHeard { get; private set; }

    /// <summary>Raised whenever <see cref="Offline"/> changes.</summary>
    public event Action StateChanged;

    /// <summary>Raised when a pull brought sales from another counter, with how many.</summary>
    public event Action<int> BooksChanged;

    /// <summary>Also run after each pull that reached the server, so a change made elsewhere reaches this counter without waiting for it to be opened again.</summary>
    public Func<Task> AlsoPull { get; set; }

    /// <summary>
    /// Private: StartWith is the only way in, so no counter exists without BookGate being pointed
    /// at it.
    /// </summary>
    private CloudCounter(AppDatabase db, Func<JsonObject, Task<(bool ok, JsonObject body, string error, bool unreachable)>> exchange)
    {
        _db = db;
        _exchange = exchange;
        // Background priority lets a tick wait behind input and rendering on the dispatcher
        // thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = PullEvery };
        // PullNowAsync catches its own exceptions, so nothing escapes this async handler.
        _timer.Tick += async (_, _) => await PullNowAsync();
    }

    /// <summary>Lights the counter: every save from anywhere on it now goes to the server, and a pull starts.</summary>
    public static CloudCounter Start(AppDatabase db, CloudClient client)
        => StartWith(db, payload => client.ExchangeAsync(payload));

    /// <summary>The gate, with the server named as a function so a test can stand it in for the network.</summary>
    internal static CloudCounter StartWith(AppDatabase db, Func<JsonObject, Task<(bool ok, JsonObject body, string error, bool unreachable)>> exchange)
    {
        // Only the old counter's timer is stopped, so two counters never pull the same ledger on a
        // timer.
        Current?._timer.Stop();
        var counter = new CloudCounter(db, exchange);
        BookGate.UseServer(counter.ExchangeNow);
        counter._timer.Start();
        Current = counter;
        return counter;
    }

    internal CloudBooks.ServerAnswer ExchangeNow(JsonObject payload)
    {
        // The save is on its own thread: the counter's screens are waiting for the answer on the one they are on, and a save on that thread would wait on a thread waiting on it.
        var task = Task.Run(() => _exchange(payload));
        // On timeout the exchange task is left running and its eventual result is ignored; the
        // save is reported as not reaching the server.
        if (!task.Wait(CloudBooks.Wait))
        {
            Heard(false);
            return CloudBooks.ServerAnswer.NoLine("The server did not answer in time.");
        }

        var (ok, body, error, unreachable) = task.Result;
        // A refusal still counts as heard: the server answered, it only declined.
        Heard(!unreachable);
        // An ok answer with no body is not taken; it becomes NoLine or Refused depending on the
        // unreachable flag.
        return ok && body != null ? CloudBooks.ServerAnswer.Took(body)
            : unreachable ? CloudBooks.ServerAnswer.NoLine(error ?? "Could not reach the cloud server.")
            : CloudBooks.ServerAnswer.Refused(error ?? "The server would not take that.");
    }

    /// <summary>Pulls once, now. The timer calls this; so does anything that wants the screen fresher than the last tick.</summary>
    public async Task<int> PullNowAsync()
    {
        // Returns 0 without touching Offline, so a skipped call changes nothing on screen.
        if (_pulling) return 0;
        _pulling = true;
        try
        {
            // The same mapping as ExchangeNow, but awaited rather than blocked on, and with empty
            // reasons instead of fixed messages.
            var result = await CloudBooks.PullAsync(_db, async outgoing =>
            {
                var (ok, body, error, unreachable) = await _exchange(outgoing);
                return ok && body != null ? CloudBooks.ServerAnswer.Took(body)
                    : unreachable ? CloudBooks.ServerAnswer.NoLine(error ?? "")
                    : CloudBooks.ServerAnswer.Refused(error ?? "");
            });
            Heard(!result.Offline);
            if (!result.Offline)
            {
                // Read once into a local, so a handler swapped in during the awaited pull cannot
                // be called half-set.
                var also = AlsoPull;
                if (also != null)
                {
                    try
                    {
                        await also();
                    }
                    catch (Exception exception)
                    {
                        // A settings failure is logged and swallowed, so the pulled sales count is
                        // still raised and returned.
                        App.Log("Cloud settings pull", exception);
                    }
                }
            }
            // Raised only when at least one sale came in; a pull that brought nothing leaves
            // screens alone.
            if (result.Pulled > 0) BooksChanged?.Invoke(result.Pulled);
            return result.Pulled;
        }
        catch (Exception exception)
        {
            // An exception skips Heard, so Offline and LastHeard keep whatever the last completed
            // pull set.
            App.Log("Cloud pull", exception);
            return 0;
        }
        finally
        {
            // Cleared even after an exception, otherwise every later pull would return 0.
            _pulling = false;
        }
    }

    /// <summary>What the sign-in line says while the connection is down.</summary>
    public string Warning => !Offline ? null
        : "Internet not connected — nothing can be saved until it is back."
          + (LastHeard is { } at ? $" What you see is the shop as it was at {at:h:mm tt}." : string.Empty);

    /// <summary>
    /// Only the timer stops; BookGate still sends saves through this counter and Current still
    /// names it.
    /// </summary>
    public void Stop() => _timer.Stop();

    /// <summary>
    /// LastHeard moves only when the server answered. StateChanged fires only on a change: three
    /// failed pulls in a row raise it once, on the first.
    /// </summary>
    private void Heard(bool online)
    {
        if (online) LastHeard = DateTime.Now;
        if (Offline == !online) return;
        Offline = !online;
        StateChanged?.Invoke();
    }
}
