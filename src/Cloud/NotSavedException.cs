/*
 * Carries a message meant for the user, with a flag that separates an unreachable server from a
 * refusal the server gave.
 */
namespace IxroVio.Cloud;

/// <summary>
/// Nothing was saved, because the server did not take it. The message is the one
/// worth showing.
/// </summary>
public sealed class NotSavedException : Exception
{
    /// <summary>
    /// True when the server could not be reached at all. What was on the screen is
    /// still there to save again once the line is back. Every other failure is the
    /// server's own answer.
    /// </summary>
    public bool Offline { get; }

    /// <summary>
    /// offline defaults to false, so a bare message means the server answered and refused.
    /// </summary>
    public NotSavedException(string message, bool offline = false) : base(message) => Offline = offline;
}
