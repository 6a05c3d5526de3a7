/*
 * Static switchboard for the save path. SendOrRefuse pushes through Send, and Landed passes the
 * held answer on through Settled. UseServer points both at CloudBooks and turns on RequireServer.
 * Because every field is static, one call wires the whole process.
 */
using System.Text.Json.Nodes;
using IxroVio.Data;

namespace IxroVio.Cloud;

/// <summary>
/// Whether a bill may leave this counter.
///
/// <para>
/// While a shop is on the cloud, a save is sent to the server, and what the server
/// answers is taken through <see cref="Landed"/>.
/// </para>
///
/// <para>
/// A counter that is on the cloud and has no way to send does not save at all: it
/// is told plainly.
/// </para>
///
/// <para>
/// A counter that never connected sets nothing, and a save goes on locally.
/// </para>
/// </summary>
internal static class BookGate
{
    /// <summary>Sends these books to the server.</summary>
    internal static Action<AppDatabase>? Send;

    /// <summary>
    /// The counter is on the cloud, so a save that has nowhere to go is not a save.
    /// Set by <see cref="UseServer"/>.
    /// </summary>
    internal static bool RequireServer;

    /// <summary>
    /// Takes what the server sent back for the last save.
    /// </summary>
    internal static Action<AppDatabase>? Settled;

    internal static void UseServer(Func<JsonObject, CloudBooks.ServerAnswer> exchange)
    {
        // Exchange is set first because Push throws when it has nowhere to send.
        CloudBooks.Exchange = exchange;
        Send = CloudBooks.Push;
        Settled = CloudBooks.Landed;
        RequireServer = true;
    }

    /// <summary>
    /// With Settled unset this does nothing.
    /// </summary>
    internal static void Landed(AppDatabase db) => Settled?.Invoke(db);

    internal static void SendOrRefuse(AppDatabase db)
    {
        // A set Send always wins, even when RequireServer is false, and whatever it throws passes
        // straight through.
        if (Send is not null)
        {
            Send(db);
            return;
        }

        // With neither Send nor RequireServer set, the method returns without doing anything.
        if (RequireServer)
        {
            throw new NotSavedException("This counter is not connected to your shop on the server, so nothing can be saved. Close it and open it again.", offline: true);
        }
    }
}
