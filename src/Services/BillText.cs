/*
 * The bill as the counter writes and prints it, with no screen involved: a new line for an item as
 * the shop's settings start it (pricing mode, GST, batches), and the printed bill laid out as plain
 * text in the columns a 58 mm or 80 mm roll holds. The printer draws that text in a fixed-width
 * font, with the UPI QR code under it.
 */
using System.Globalization;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Services;

/// <summary>A bill line as the shop's settings start it.</summary>
public static class BillLine
{
    /// <summary>
    /// One of the item, in its own unit: at its price unless the rate is typed on every line, taxed
    /// as the tax settings say, and with batch tracking on, from the batch that expires soonest.
    /// </summary>
    public static DraftLine For(AppDatabase db, ProductWithStock item, Store? firm)
    {
        var line = new DraftLine
        {
            Product = item.Product,
            Unit = item.Unit,
            // A typed rate starts empty, so a line nobody priced is caught before it is saved.
            Rate = PricingModes.Read(db.GetSetting("pricing_mode_v1")) == PricingMode.Typed ? 0 : item.Product.SalePrice,
        };
        Tax(db, line, firm);
        if (db.GetFlag("batch_tracking_v1") && item.Product.TrackStock)
            line.BatchId = new BatchRepository(db).InStock(item.Product.Id).FirstOrDefault()?.BatchId;
        return line;
    }

    /// <summary>
    /// The line's GST: the item's own rate, in the shop's tax mode, while GST is on; none while it
    /// is off or the bill goes out as a kachha firm, which charges no GST.
    /// </summary>
    public static void Tax(AppDatabase db, DraftLine line, Store? firm)
    {
        var on = db.GetFlag("tax_on_v1") && firm?.Kind != StoreKind.NonGst;
        line.TaxRatePct = on ? line.Product.TaxRatePct : 0;
        line.TaxMode = TaxModeExtensions.FromName(db.GetSetting("tax_mode_v1"));
    }
}

/// <summary>What a printed bill says, whatever it is printed on. A blank Upi prints no QR code.</summary>
public sealed record BillSheet(Shop Shop, string Number, DateTime At, string? Customer,
    IReadOnlyList<DraftLine> Lines, BillTotals Totals, double Paid, PaymentMode Mode, string Footer, string Upi)
{
    /// <summary>The link the QR code carries: pay the shop the bill's total.</summary>
    public string? QrLink => Upi.Trim().Length > 0 ? UpiLink.For(Upi, Shop.Name, Totals.Total) : null;
}

/// <summary>The printed bill as lines of text, each no wider than the roll.</summary>
public static class BillText
{
    /// <summary>Characters across the roll: 32 on 58 mm paper, 48 on 80 mm.</summary>
    public static int Columns(int widthMm) => widthMm >= 80 ? 48 : 32;

    public static string Of(BillSheet bill, int widthMm)
    {
        var w = Columns(widthMm);
        var rule = new string('-', w);
        var text = new List<string>();

        Centre(text, bill.Shop.Name.ToUpperInvariant(), w);
        Centre(text, bill.Shop.Address.Replace("\r", "").Replace('\n', ' '), w);
        if (bill.Shop.Phone.Trim().Length > 0) Centre(text, "Ph " + bill.Shop.Phone.Trim(), w);
        if (!string.IsNullOrWhiteSpace(bill.Shop.Gstin)) Centre(text, "GSTIN " + bill.Shop.Gstin.Trim(), w);
        text.Add(rule);
        text.Add(Pair("Bill " + bill.Number, bill.At.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), w));
        if (!string.IsNullOrWhiteSpace(bill.Customer)) text.AddRange(Wrap("To " + bill.Customer.Trim(), w));
        text.Add(rule);

        foreach (var l in bill.Lines)
        {
            text.AddRange(Wrap(l.Product.Name, w));
            text.Add(Pair($"  {Number(l.Qty)} {l.Unit.Code} x {Money(l.Rate)}", Money(Math.Round(l.Qty * l.Rate, 2)), w));
            if (l.DiscountAmount != 0) text.Add(Pair("  Discount", "-" + Money(l.DiscountAmount), w));
            if (l.TaxRatePct > 0) text.Add(Pair($"  GST {Number(l.TaxRatePct)}%", Money(l.Tax), w));
        }
        text.Add(rule);

        var t = bill.Totals;
        text.Add(Pair("Subtotal", Money(t.Subtotal), w));
        if (t.LineDiscount + t.BillDiscount != 0) text.Add(Pair("Discount", "-" + Money(t.LineDiscount + t.BillDiscount), w));
        // Under inclusive pricing the tax is already inside the prices; it is shown, not added.
        if (t.Tax != 0)
            text.Add(Pair(bill.Lines.Any(l => l.TaxMode == TaxMode.Inclusive) ? "GST (included)" : "GST", Money(t.Tax), w));
        if (t.RoundOff != 0) text.Add(Pair("Round off", Money(t.RoundOff), w));
        text.Add(Pair("TOTAL", Money(t.Total), w));
        text.Add(Pair("Paid (" + bill.Mode.Name() + ")", Money(bill.Paid), w));
        if (Math.Round(t.Total - bill.Paid, 2) > 0) text.Add(Pair("Due", Money(t.Total - bill.Paid), w));
        text.Add(rule);

        if (bill.Footer.Trim().Length > 0) Centre(text, bill.Footer.Trim(), w);
        if (bill.QrLink != null) Centre(text, "Scan to pay by UPI: " + bill.Upi.Trim(), w);
        return string.Join("\n", text);
    }

    /// <summary>
    /// Settings' test page: a row of figures exactly as wide as the roll, which wraps when the
    /// width chosen is wrong.
    /// </summary>
    public static string TestPage(int widthMm)
    {
        var w = Columns(widthMm);
        var figures = string.Concat(Enumerable.Range(1, w).Select(i => (char)('0' + i % 10)));
        return $"Test print, {widthMm} mm\n{figures}\n{new string('-', w)}";
    }

    private static string Money(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Number(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Label on the left, figure on the right; a label too long for the line is cut.</summary>
    private static string Pair(string left, string right, int w)
    {
        var room = Math.Max(0, w - right.Length - 1);
        if (left.Length > room) left = left[..room];
        return left + new string(' ', w - left.Length - right.Length) + right;
    }

    private static void Centre(List<string> text, string line, int w)
    {
        foreach (var part in Wrap(line, w))
            text.Add(new string(' ', (w - part.Length) / 2) + part);
    }

    /// <summary>Breaks text into lines of at most w characters at spaces; a longer word is cut.</summary>
    private static List<string> Wrap(string line, int w)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            while (rest.Length > w)
            {
                if (current.Length > 0) { lines.Add(current); current = ""; }
                lines.Add(rest[..w]);
                rest = rest[w..];
            }
            if (current.Length == 0) current = rest;
            else if (current.Length + 1 + rest.Length <= w) current += " " + rest;
            else { lines.Add(current); current = rest; }
        }
        if (current.Length > 0) lines.Add(current);
        return lines;
    }
}
