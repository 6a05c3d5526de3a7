/*
 * Dates in the books are whole unix seconds. This turns the time now and local dates into them and
 * back.
 */
namespace IxroVio.Data;

public static class Clock
{
    /// <summary>Now, in unix seconds.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>A date as stored: a local or unmarked time is taken as this computer's local time.</summary>
    public static long From(DateTime at) =>
        (at.Kind == DateTimeKind.Utc ? new DateTimeOffset(at) : new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Local)))
        .ToUnixTimeSeconds();

    /// <summary>A stored date, in this computer's local time.</summary>
    public static DateTime ToLocal(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
}
