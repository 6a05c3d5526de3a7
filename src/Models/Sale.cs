/*
 * A bill as the books hold it, a line being written on the counter, and the arithmetic both share:
 * the tax of one line and the totals of a bill.
 */
namespace IxroVio.Models;

/// <summary>One bill's header row.</summary>
public sealed record Sale(int Id, string SyncId, string DeviceId, string InvoiceNo, int? PartyId, DateTime OccurredAt,
    double Subtotal, double DiscountAmount, double TaxAmount, double RoundOff, double Total, double PaidAmount,
    PaymentMode PaymentMode, DocStatus Status, string Note, string? StoreSyncId, bool NumberPending)
{
    /// <summary>What is still owed on the bill.</summary>
    public double Due => Total - PaidAmount;
}

/// <summary>
/// A bill line on the counter, before it is saved. Tax and Total follow Qty, Rate and the discount
/// on every read, as a purchase line's do.
/// </summary>
public sealed class DraftLine
{
    public required Product Product { get; init; }
    public required Unit Unit { get; init; }
    public double Qty { get; set; } = 1;
    public double Rate { get; set; }
    public double DiscountAmount { get; set; }
    public double TaxRatePct { get; set; }
    public TaxMode TaxMode { get; set; }
    public int? BatchId { get; set; }

    /// <summary>Qty in the product's base unit — what stock moves with.</summary>
    public double QtyBase => Qty;

    private LineTax Split => LineTax.Of(Math.Round(Qty * Rate, 2) - DiscountAmount, TaxRatePct, TaxMode);

    public double Tax => Split.Tax;
    public double Total => Split.Total;
}

/// <summary>
/// One amount split into goods and tax. Exclusive adds the tax on top (100 at 18% is 100 + 18 =
/// 118); inclusive finds it inside (118 at 18% is 100 + 18).
/// </summary>
public sealed record LineTax(double Taxable, double Tax, double Total)
{
    public static LineTax Of(double amount, double ratePct, TaxMode mode)
    {
        if (mode == TaxMode.Inclusive)
        {
            var taxable = Math.Round(amount * 100 / (100 + ratePct), 2);
            return new LineTax(taxable, Math.Round(amount - taxable, 2), Math.Round(amount, 2));
        }
        var tax = Math.Round(amount * ratePct / 100, 2);
        return new LineTax(Math.Round(amount, 2), tax, Math.Round(amount + tax, 2));
    }
}

/// <summary>
/// A bill's figures from its lines and the discount on the whole bill. The total is rounded to the
/// rupee unless the shop's desktop_round_off_v1 setting is "false"; RoundOff is what that added.
/// </summary>
public sealed record BillTotals(double Subtotal, double LineDiscount, double BillDiscount, double Tax,
    double RoundOff, double Total)
{
    public static BillTotals Of(IReadOnlyList<DraftLine> lines, double billDiscount)
    {
        var subtotal = Math.Round(lines.Sum(l => l.Qty * l.Rate), 2);
        var lineDiscount = Math.Round(lines.Sum(l => l.DiscountAmount), 2);
        var tax = Math.Round(lines.Sum(l => l.Tax), 2);
        var exact = Math.Round(lines.Sum(l => l.Total) - billDiscount, 2);
        var total = RoundsOff() ? Math.Round(exact, MidpointRounding.AwayFromZero) : exact;
        return new BillTotals(subtotal, lineDiscount, billDiscount, tax, Math.Round(total - exact, 2), total);
    }

    private static bool RoundsOff() => App.Db?.GetFlag("desktop_round_off_v1", true) ?? true;
}
