/*
 * Google Drive as a place for the off-site copy. It needs the program's own Google client, which
 * this build does not carry, so Drive reads as not configured: never connected, and asking to
 * connect comes back empty.
 */
using IxroVio.Data;

namespace IxroVio.Services;

/// <summary>This computer's link to a Google Drive account.</summary>
public sealed class GoogleDriveAuth
{
    public GoogleDriveAuth(AppDatabase db) { }

    /// <summary>Whether this build carries a Google client to connect with. It does not.</summary>
    public static bool IsConfigured => false;

    /// <summary>Never, without a client to connect with.</summary>
    public bool IsConnected => false;

    /// <summary>The connected account's address; blank while not connected.</summary>
    public string Account => string.Empty;

    /// <summary>Trades Google's answer for access. Without a client there is nothing to trade it with.</summary>
    public Task<bool> ExchangeAsync(string code, string verifier) => Task.FromResult(false);

    /// <summary>Nothing is held to forget, since nothing is ever connected.</summary>
    public void Disconnect()
    {
    }
}

/// <summary>The browser round that asks Google for an account.</summary>
public static class GoogleLoopback
{
    /// <summary>The code and verifier Google answers with; null when nothing usable came back, which
    /// without a configured client is always.</summary>
    public static Task<(string, string)?> AskAsync() => Task.FromResult<(string, string)?>(null);
}
