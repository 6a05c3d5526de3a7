/*
 * Report records: a period summary that derives net and average bill, and named
 * quantity-and-amount lines. ReportRepository reads them from the books for a period: the
 * summary of confirmed bills and of money in and out, the items those bills sold, and the
 * batches near or past their expiry that still hold stock.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public sealed record PeriodSummary(double Sales, double Collected, double Outstanding, double Expenses, int Bills,
    double OtherIncome = 0)
{
    public double Net => Collected + OtherIncome - Expenses;
    public double AverageBill => Bills == 0 ? 0 : Sales / Bills;
}
public sealed record ReportLine(string Name, double Qty, double Amount);

/// <summary>
/// What the Reports screen shows. Periods are half-open like SaleRepository.Between: from is
/// included, to is not, so a single day runs from its midnight to the next.
/// </summary>
public sealed class ReportRepository
{
    private readonly AppDatabase _db;
    public ReportRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Confirmed bills of the period with what was paid on them, and the expenses rows of the
    /// period split into money out and money in. Cancelled bills count nowhere.
    /// </summary>
    public PeriodSummary Summary(DateTime from, DateTime to)
    {
        double sales, collected;
        int bills;
        // Collected is the bills' paid_amount, which payments collected later raise too, so the
        // payments table is not added on top.
        using (var cmd = _db.Command(
            "SELECT COALESCE(SUM(total), 0), COALESCE(SUM(paid_amount), 0), COUNT(*) FROM sales " +
            "WHERE status = $status AND occurred_at >= $from AND occurred_at < $to"))
        {
            cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
            cmd.Parameters.AddWithValue("$from", Clock.From(from));
            cmd.Parameters.AddWithValue("$to", Clock.From(to));
            using var reader = cmd.ExecuteReader();
            reader.Read();
            sales = reader.GetDouble(0);
            collected = reader.GetDouble(1);
            bills = reader.GetInt32(2);
        }

        // An expense and a refund paid out are both money out; cash taken in is other income.
        using var money = _db.Command(
            "SELECT COALESCE(SUM(CASE WHEN direction IN ($moneyOut, $cashOut) THEN amount ELSE 0 END), 0), " +
            "COALESCE(SUM(CASE WHEN direction = $cashIn THEN amount ELSE 0 END), 0) FROM expenses " +
            "WHERE occurred_at >= $from AND occurred_at < $to");
        money.Parameters.AddWithValue("$moneyOut", MoneyDirection.MoneyOut.Name());
        money.Parameters.AddWithValue("$cashOut", MoneyDirection.CashOut.Name());
        money.Parameters.AddWithValue("$cashIn", MoneyDirection.CashIn.Name());
        money.Parameters.AddWithValue("$from", Clock.From(from));
        money.Parameters.AddWithValue("$to", Clock.From(to));
        using var r = money.ExecuteReader();
        r.Read();
        return new PeriodSummary(sales, collected, sales - collected, r.GetDouble(0), bills, r.GetDouble(1));
    }

    /// <summary>
    /// What the period's confirmed bills sold, one line per product, biggest amount first.
    /// </summary>
    public List<ReportLine> ItemsSold(DateTime from, DateTime to)
    {
        // Quantities are summed in base units, so a product sold in two units adds up. A line
        // with no product keeps its description, or "Item" when that is empty, and lines of such
        // descriptions are grouped by it.
        using var cmd = _db.Command(
            "SELECT COALESCE(p.name, NULLIF(i.description, ''), 'Item'), SUM(i.qty_base), SUM(i.line_total) " +
            "FROM sale_items i JOIN sales s ON s.id = i.sale_id LEFT JOIN products p ON p.id = i.product_id " +
            "WHERE s.status = $status AND s.occurred_at >= $from AND s.occurred_at < $to " +
            "GROUP BY i.product_id, CASE WHEN i.product_id IS NULL THEN i.description END " +
            "ORDER BY 3 DESC, 1");
        cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        var lines = new List<ReportLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            lines.Add(new ReportLine(reader.GetString(0), reader.GetDouble(1), reader.GetDouble(2)));
        return lines;
    }

    /// <summary>
    /// Batches already expired or expiring within 30 days of today that still hold stock,
    /// soonest first.
    /// </summary>
    public List<ExpiringBatch> Expiring(DateTime today)
    {
        // Expiry dates are stored as local midnights, so anything before the midnight 31 days on
        // expires at most 30 days from today.
        using var cmd = _db.Command(
            "SELECT p.name, b.batch_no, b.expiry_date, SUM(m.qty_base) FROM stock_batches b " +
            "JOIN products p ON p.id = b.product_id JOIN stock_moves m ON m.batch_id = b.id " +
            "WHERE b.expiry_date IS NOT NULL AND b.expiry_date < $until " +
            "GROUP BY b.id HAVING SUM(m.qty_base) > 0 ORDER BY b.expiry_date, b.id");
        cmd.Parameters.AddWithValue("$until", Clock.From(today.Date.AddDays(31)));
        var batches = new List<ExpiringBatch>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var expiry = Clock.ToLocal(reader.GetInt64(2)).Date;
            batches.Add(new ExpiringBatch(reader.GetString(0), reader.GetString(1), expiry,
                reader.GetDouble(3), (expiry - today.Date).Days));
        }
        return batches;
    }
}
