/*
 * Pushes local changes to the server and pulls the server's changes back, keeping a push mark and
 * a pull mark in settings. Push collects rows changed since the push mark, drops those identical
 * to what was last sent, and sends the rest through Exchange. A numbered answer is held in
 * _toApply until Landed applies it. Take applies a server body, then MarkEverythingSent moves the
 * push mark and rebuilds the per-database fingerprint table. A shared save counter lets PullAsync
 * discard an answer that raced a save.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio.Cloud;

/// <summary>
/// One counter's books, against the server's — used when a shop is on the cloud.
///
/// <para>
/// What the server answers is put into the local file through the applier, with
/// the server treated as the books.
/// </para>
/// </summary>
/// <remarks>
/// Internal, not private, so the tests can reach it.
/// </remarks>
internal static class CloudBooks
{
    private const string PulledThroughKey = "last_pulled_at_v1";

    /// <summary>
    /// Sends a payload to the server and returns its answer.
    /// </summary>
    internal static Func<JsonObject, ServerAnswer>? Exchange;

    /// <summary>
    /// The answer to the last save on this thread, waiting to be taken by
    /// <see cref="Landed"/>.
    /// </summary>
    [ThreadStatic] private static JsonObject? _toApply;

    /// <summary>
    /// How long a push waits for the server. An instance, not a constant, so a test
    /// that has no server to answer does not wait.
    /// </summary>
    internal static TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Counts the saves that landed. A pull that saw a save land while it was
    /// answering does not take its own answer, so it cannot overwrite that save.
    /// </summary>
    private static int _saves;

    /// <summary>
    /// Sends what changed since the last push to the server, which numbers the
    /// bills. An offline answer is tried once more; if no answer comes either time,
    /// what was sent is held for the next save. Anything but a numbered answer
    /// throws <see cref="NotSavedException"/>.
    /// </summary>
    internal static void Push(AppDatabase db)
    {
        // Any earlier answer is cleared first, so a push that throws or sends nothing leaves
        // Landed with nothing to apply.
        _toApply = null;

        if (Exchange is not { } exchange)
        {
            // Nowhere to send a bill.
            throw new NotSavedException("This counter is not connected to your shop on the server, so nothing can be saved. Close it and open it again.", offline: true);
        }

        // A push is the changes, not the whole file. Back one second from the last
        // push, and never later than now.
        var since = SyncSerializer.FromIso(Blank(db.GetSetting(CloudKeys.PushedThrough))) is { } last
            ? Math.Min(last, Clock.Now()) - 1
            : (long?)null;
        // since is the push mark clamped to now, less one. A mark of 1000 gives 999, and a mark
        // ahead of the clock becomes now minus one. With no mark, since is null.
        var payload = new SyncSerializer(db).Collect(since);
        payload.Remove("highWaterMark");
        DropUnchanged(db, payload);

        // An empty push makes no exchange and throws nothing.
        if (Rows(payload) == 0)
        {
            return;
        }

        if (SameSave.AfterALostAnswer(db, payload))
        {
            // The last send went unanswered; collect the changes again.
            payload = new SyncSerializer(db).Collect(since);
            payload.Remove("highWaterMark");
            DropUnchanged(db, payload);
        }

        // What goes out, kept before the envelope is added.
        var sent = (JsonObject)payload.DeepClone();

        // The same envelope as the sync.
        payload["since"] = PulledSince(db);

        // The envelope carries the pull mark, so the answer can be applied like a pull. On a retry
        // the same payload object is sent again.
        var answer = exchange(payload);
        // Only an offline failure is retried, and only once, so there are at most two exchanges. A
        // refusal is never retried.
        if (!answer.Ok && answer.Offline)
        {
            // Offline on the first try: try once more.
            answer = exchange(payload);
        }

        // sent is the clone taken before since was added, so what is held is the bare rows.
        if (!answer.Ok && answer.Offline)
        {
            // No answer either time, so it may or may not have landed: keep what was
            // sent for the next save.
            SameSave.Unanswered(db, sent);
        }
        else
        {
            // Any answer that came back, accepted or refused, settles the held save.
            SameSave.Settled(db);
        }

        // A refusal without its own error text falls back to a generic message.
        if (!answer.Ok)
        {
            var why = answer.Offline
                ? "Internet not connected — nothing was saved. What is on the screen is still here; save it again when the line is back. It will not be billed twice."
                : answer.Error ?? "The server would not take that, and nothing was saved.";
            throw new NotSavedException(why, answer.Offline);
        }

        // On false, neither mark moves and _toApply stays null, so the same rows are collected
        // again on the next push.
        if (!CloudNumbers.Apply(db, payload, answer.Body))
        {
            // The answer did not carry the server's numbers for these bills, so
            // nothing is taken from it.
            throw new NotSavedException("The server did not number this bill, so it was not saved. The server needs updating before this counter can bill — please call Valvidor support.");
        }

        // Marking comes before the counter moves, and the increment is atomic because pulls run on
        // other threads.
        MarkEverythingSent(db);
        Interlocked.Increment(ref _saves);
        // _toApply is thread-static, so only Landed on this same thread takes the body.
        _toApply = answer.Body;
    }

    /// <summary>
    /// The rows as they were last sent, keyed by entry and sync id, per database and
    /// in memory — so a row that has not changed since is not sent again.
    /// </summary>
    private static readonly ConditionalWeakTable<AppDatabase, Dictionary<string, string>> AsSent = new();

    /// <summary>
    /// With no table for this database yet, nothing is dropped. A row is dropped only when its
    /// entry/syncId key exists and its JSON text matches exactly, so any change to a field sends it
    /// again. Values that are not arrays are skipped.
    /// </summary>
    private static void DropUnchanged(AppDatabase db, JsonObject outgoing)
    {
        if (!AsSent.TryGetValue(db, out var sent))
        {
            return;
        }

        foreach (var (entry, rowsNode) in outgoing)
        {
            if (rowsNode is not JsonArray rows)
            {
                continue;
            }

            // The list is copied so that removing from rows does not disturb the loop.
            foreach (var row in rows.OfType<JsonObject>().ToList())
            {
                if (sent.TryGetValue(entry + "/" + row["syncId"]?.GetValue<string>(), out var seen)
                    && seen == row.ToJsonString())
                {
                    rows.Remove(row);
                }
            }
        }
    }

    /// <summary>
    /// Picks up what the server has that this counter has not, from the last mark
    /// pulled. If a save landed while the server was answering, the answer is not
    /// taken; the next pull picks it up.
    /// </summary>
    internal static async Task<PullResult> PullAsync(AppDatabase db, Func<JsonObject, Task<ServerAnswer>> exchange)
    {
        // The request is built like a push, but from a point a minute past the current clock, and
        // carries the pull mark as since.
        var request = new SyncSerializer(db).Collect(Clock.Now() + 60);
        request.Remove("highWaterMark");
        request["since"] = PulledSince(db);

        // Whether a save landed while this was answering.
        var saves = _saves;

        // The save count was read before the await, so a Push that lands meanwhile changes _saves.
        var answer = await exchange(request);
        if (!answer.Ok || answer.Body is not { } body)
        {
            // A failure keeps the answer's Offline flag, and a missing body counts as a failure.
            return new PullResult(false, answer.Offline, 0, answer.Error ?? "The server sent nothing back.");
        }

        // A raced answer is reported as a success with zero rows. The pull mark stays put, so the
        // next pull starts from the same point.
        if (saves != _saves)
        {
            return new PullResult(true, false, 0, null);
        }

        return new PullResult(true, false, Take(db, body), null);
    }

    /// <summary>
    /// Takes the answer to the last save, if there is one waiting.
    /// </summary>
    internal static void Landed(AppDatabase db)
    {
        if (_toApply is not { } body)
        {
            return;
        }

        // The answer is cleared before it is applied, so it is taken at most once even when Take
        // throws.
        _toApply = null;

        try
        {
            // Every exception from Take is swallowed here, so Landed never fails a save.
            Take(db, body);
        }
        catch
        {
            // The save has already landed — the next pull puts the same rows
            // through again anyway.
        }
    }

    /// <summary>
    /// Applies what the server sent, marks everything as sent, and keeps the
    /// server's mark and billing settings. Returns how many rows changed.
    /// </summary>
    internal static int Take(AppDatabase db, JsonObject body)
    {
        var applier = new SyncApplier(db) { ServerIsTheBooks = true };
        var changed = applier.Apply(body);

        // Everything stored is, after this, what the server just sent.
        MarkEverythingSent(db);

        // Only a non-empty string moves the pull mark. An absent or empty one leaves it where it
        // was.
        if (body["highWaterMark"]?.GetValue<string>() is { Length: > 0 } watermark)
        {
            db.SetSetting(PulledThroughKey, watermark);
        }

        // The billing settings the server holds for the shop.
        if (body["billing"] is JsonObject billing)
        {
            if (billing["numberPrefix"]?.GetValue<string>() is { } prefix)
            {
                db.SetSetting("server_number_prefix_v1", prefix);
            }

            if (billing["deviceCount"] is { } users)
            {
                // The node's text is stored, so a numeric 3 becomes "3".
                db.SetSetting("billing_device_count_v1", users.ToString());
            }
        }

        return changed;
    }

    /// <summary>
    /// Puts the push mark at now, and records every row as it stands, so the next
    /// push only sends what has changed since.
    /// </summary>
    internal static void MarkEverythingSent(AppDatabase db)
    {
        var now = Clock.Now();
        // The push mark is set to now before collecting, and the next push steps back one from it.
        db.SetSetting(CloudKeys.PushedThrough, SyncSerializer.Iso(now));

        // The fingerprint of what was just sent, by entry and sync id.
        var sent = new Dictionary<string, string>();
        // The table is built from a collection that starts two before now. It replaces the
        // previous table entirely, so rows outside that collection are no longer remembered.
        foreach (var (entry, rows) in new SyncSerializer(db).Collect(now - 2))
        {
            if (rows is not JsonArray array)
            {
                continue;
            }

            foreach (var row in array.OfType<JsonObject>())
            {
                sent[entry + "/" + row["syncId"]?.GetValue<string>()] = row.ToJsonString();
            }
        }

        AsSent.AddOrUpdate(db, sent);
    }

    /// <summary>How a pull went, and how many rows it changed.</summary>
    internal sealed record PullResult(bool Ok, bool Offline, int Pulled, string? Error);

    /// <summary>
    /// What the send came back with.
    /// </summary>
    internal sealed record ServerAnswer(bool Ok, JsonObject? Body, string? Error, bool Offline)
    {
        /// <summary>
        /// Took is always Ok with a body. Refused fails with Offline false, so Push does not retry
        /// it. NoLine is the only answer Push retries.
        /// </summary>
        public static ServerAnswer Took(JsonObject body) => new(true, body, null, false);

        public static ServerAnswer Refused(string why) => new(false, null, why, false);

        /// <summary>Nothing could be done with it — the line is gone or the helper is.</summary>
        public static ServerAnswer NoLine(string why) => new(false, null, why, true);
    }

    /// <summary>
    /// How many rows are in it. The keys the envelope carries around the books are
    /// not rows.
    /// </summary>
    private static int Rows(JsonObject payload)
    {
        var count = 0;
        foreach (var (key, rows) in payload)
        {
            // The envelope keys are skipped, and values that are not arrays count zero.
            if (key is "since" or "highWaterMark")
            {
                continue;
            }

            if (rows is JsonArray array)
            {
                count += array.Count;
            }
        }

        return count;
    }

    /// <summary>
    /// A whitespace-only setting is treated as absent, so FromIso receives null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Where the next pull starts from: the last mark it returned, less a second to
    /// make sure equal-second changes are not missed.
    /// </summary>
    internal static string? PulledSince(AppDatabase db)
    {
        if (SyncSerializer.FromIso(Blank(db.GetSetting(PulledThroughKey))) is not { } last)
        {
            return null;
        }

        // A stored mark that parses to 1000 is returned as the ISO form of 999. A blank or missing
        // mark makes since null.
        return SyncSerializer.Iso(last - 1);
    }
}
