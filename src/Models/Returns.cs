/*
 * What the return desk works with: a sale or purchase that can still be returned from, its lines
 * with what has already come back, and one line of a return being written.
 */
namespace IxroVio.Models;

/// <summary>A confirmed sale or purchase the desk can return from.</summary>
public sealed record ReturnableDoc(int Id, string No, DateTime OccurredAt, string PartyName, int? PartyId,
    double Total, double Paid, List<ReturnableLine> Lines)
{
    /// <summary>What is still owed on the document.</summary>
    public double Open => Total - Paid;
}

/// <summary>One line of that document, with how much of it has already been returned.</summary>
public sealed record ReturnableLine(int? ProductId, string Name, double Qty, double Rate, double Returned,
    double TaxAmount, int? BatchId, int? GodownId);

/// <summary>One line of a return: how much goes back, at what rate, and whether it goes back on the shelf.</summary>
public sealed class ReturnLine
{
    public int? ProductId { get; init; }
    public double Qty { get; init; }
    public double Rate { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int? BatchId { get; init; }
    public int? GodownId { get; init; }
    public bool Restock { get; init; } = true;
    /// <summary>The money this line is worth, tax included.</summary>
    public double Total { get; init; }
}
