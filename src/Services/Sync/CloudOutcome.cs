/*
 * How one sync with the shop's server went: how many rows went up and came down, or why it did not
 * happen at all.
 */
namespace IxroVio.Services.Sync;

/// <summary>The result of <see cref="CloudClient.SyncAsync"/>.</summary>
public sealed class CloudOutcome
{
    /// <summary>The server took what was sent and answered.</summary>
    public bool Ok { get; init; }

    /// <summary>Rows this computer sent up.</summary>
    public int Pushed { get; init; }

    /// <summary>Rows the answer changed here.</summary>
    public int Pulled { get; init; }

    /// <summary>Why it failed, in words worth showing; null when it went through.</summary>
    public string? Error { get; init; }

    public static CloudOutcome Failed(string error) => new() { Error = error };

    public static CloudOutcome Success(int pushed, int applied) => new() { Ok = true, Pushed = pushed, Pulled = applied };
}
