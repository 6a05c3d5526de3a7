/*
 * Two read-only records for batch views. One pairs an expiring batch with its days left; the other
 * holds a lot's stock on hand and answers date checks against a given day.
 */
using System;

namespace IxroVio.Data;

/// <summary>
/// One batch of one good, with the days left until it expires.
/// </summary>
public sealed record ExpiringBatch(string ProductName, string BatchNo,
    DateTime ExpiryDate, double Qty, int DaysLeft)
{
    public bool Gone => DaysLeft < 0;
}

/// <summary>
/// One sellable lot and its stock on hand.
/// </summary>
public sealed record BatchStock(int? BatchId, string BatchNo, DateTime? ExpiryDate, double Qty)
{
    /// <summary>No explicit lot (NULL batch id).</summary>
    public bool IsUnbatched => BatchId is null;
    public bool ExpiredOn(DateTime day) => ExpiryDate is { } e && e.Date < day.Date;
    /// <summary>
    /// Compares calendar days only and excludes expired lots. With the default of 30, an expiry 30
    /// days after day counts as near, 31 days after does not, and an expiry on day itself counts.
    /// </summary>
    public bool NearExpiryOn(DateTime day, int within = 30) =>
        ExpiryDate is { } e && !ExpiredOn(day) && (e.Date - day.Date).TotalDays <= within;
    /// <summary>What a picker shows: the batch number, else the expiry
    /// as MM/yyyy, else 'No batch' or 'Unnamed batch'.</summary>
    public string Label => BatchNo.Trim() is { Length: > 0 } n ? n
        : ExpiryDate is { } e ? $"{e:MM/yyyy}"
        : IsUnbatched ? "No batch" : "Unnamed batch";
}
