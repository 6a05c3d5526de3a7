/*
 * Money that leaves the shop or comes into it other than through a bill, on the expenses table,
 * and the categories it is booked under. Those categories are the Expense kind, each for one
 * direction: money out (MoneyOut) or money in (CashIn). Refunds on returns are written here by
 * ReturnRepository as CashOut or CashIn rows with no category, so the period's money out counts
 * MoneyOut and CashOut rows alike, and its money in the CashIn rows.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class ExpenseRepository
{
    private readonly AppDatabase _db;
    public ExpenseRepository(AppDatabase db) => _db = db;

    /// <summary>The live expense categories of one direction, in sort_order.</summary>
    public List<Category> Categories(MoneyDirection direction)
    {
        var list = new List<Category>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, name, icon_emoji, sort_order FROM categories "
            + "WHERE kind = $kind AND direction = $direction AND is_archived = 0 ORDER BY sort_order, name COLLATE NOCASE");
        cmd.Parameters.AddWithValue("$kind", CategoryKind.Expense.Name());
        cmd.Parameters.AddWithValue("$direction", direction.Name());
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Category(r.GetInt32(0), r.GetString(1), r.GetString(2), CategoryKind.Expense,
                r.GetString(3), false, r.GetInt32(4), direction));
        return list;
    }

    /// <summary>
    /// An expense category for one direction, by name: one already there (archived or not, any
    /// case) is brought back rather than made twice. A blank name is refused.
    /// </summary>
    public int CreateCategory(string name, MoneyDirection direction)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw new ArgumentException("Pick or type a category first.");
        using var w = _db.BeginWrite();

        using (var look = _db.Command(
            "SELECT id FROM categories WHERE kind = $kind AND direction = $direction AND name = $name COLLATE NOCASE"))
        {
            look.Transaction = w;
            look.Parameters.AddWithValue("$kind", CategoryKind.Expense.Name());
            look.Parameters.AddWithValue("$direction", direction.Name());
            look.Parameters.AddWithValue("$name", clean);
            if (look.ExecuteScalar() is long found)
            {
                using var back = _db.Command("UPDATE categories SET is_archived = 0, updated_at = $now WHERE id = $id AND is_archived <> 0");
                back.Transaction = w;
                back.Parameters.AddWithValue("$now", Clock.Now());
                back.Parameters.AddWithValue("$id", found);
                back.ExecuteNonQuery();
                w.Commit();
                return (int)found;
            }
        }

        // sort_order counts the expense categories before this one, as a product category's does.
        using var cmd = _db.Command(
            "INSERT INTO categories (sync_id, device_id, updated_at, name, kind, icon_emoji, is_archived, sort_order, direction) "
            + "VALUES ($sync, $device, $now, $name, $kind, '', 0, (SELECT COUNT(*) FROM categories WHERE kind = $kind), $direction); "
            + "SELECT last_insert_rowid()");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$name", clean);
        cmd.Parameters.AddWithValue("$kind", CategoryKind.Expense.Name());
        cmd.Parameters.AddWithValue("$direction", direction.Name());
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>Books money out or in; an amount not above zero is refused.</summary>
    public int Add(MoneyDirection direction, double amount, int? categoryId, int? partyId,
        PaymentMode paymentMode, string note = "", DateTime? occurredAt = null)
    {
        amount = Math.Round(amount, 2);
        if (amount <= 0) throw new ArgumentException("Type an amount first.");
        using var w = _db.BeginWrite();
        using var cmd = _db.Command(
            "INSERT INTO expenses (sync_id, device_id, updated_at, occurred_at, category_id, party_id, "
            + "amount, payment_mode, note, direction) VALUES ($sync, $device, $now, $at, $category, $party, "
            + "$amount, $mode, $note, $direction); SELECT last_insert_rowid()");
        cmd.Transaction = w;
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
        cmd.Parameters.AddWithValue("$now", Clock.Now());
        cmd.Parameters.AddWithValue("$at", Clock.From(occurredAt ?? DateTime.Now));
        cmd.Parameters.AddWithValue("$category", (object?)categoryId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$amount", amount);
        cmd.Parameters.AddWithValue("$mode", paymentMode.Name());
        cmd.Parameters.AddWithValue("$note", note.Trim());
        cmd.Parameters.AddWithValue("$direction", direction.Name());
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        w.Commit();
        return id;
    }

    /// <summary>
    /// Every row of the period, newest first, with its category and party by name. The range is
    /// half-open, as SaleRepository.Between's is.
    /// </summary>
    public List<ExpenseRow> Between(DateTime from, DateTime to)
    {
        var rows = new List<ExpenseRow>();
        using var cmd = _db.Command(
            "SELECT e.id, e.occurred_at, e.direction, COALESCE(c.name, ''), COALESCE(p.name, ''), e.amount, e.payment_mode, e.note "
            + "FROM expenses e LEFT JOIN categories c ON c.id = e.category_id LEFT JOIN parties p ON p.id = e.party_id "
            + "WHERE e.occurred_at >= $from AND e.occurred_at < $to ORDER BY e.occurred_at DESC, e.id DESC");
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new ExpenseRow(r.GetInt32(0), Clock.ToLocal(r.GetInt64(1)),
                EnumText.Parse(r.GetString(2), MoneyDirection.MoneyOut), r.GetString(3), r.GetString(4),
                r.GetDouble(5), EnumText.Parse(r.GetString(6), PaymentMode.Cash), r.GetString(7)));
        return rows;
    }

    /// <summary>The period's money out (MoneyOut and CashOut rows) and money in (CashIn rows).</summary>
    public (double MoneyOut, double MoneyIn) Totals(DateTime from, DateTime to)
    {
        using var cmd = _db.Command(
            "SELECT COALESCE(SUM(CASE WHEN direction IN ($out, $cashOut) THEN amount END), 0), "
            + "COALESCE(SUM(CASE WHEN direction = $in THEN amount END), 0) "
            + "FROM expenses WHERE occurred_at >= $from AND occurred_at < $to");
        cmd.Parameters.AddWithValue("$out", MoneyDirection.MoneyOut.Name());
        cmd.Parameters.AddWithValue("$cashOut", MoneyDirection.CashOut.Name());
        cmd.Parameters.AddWithValue("$in", MoneyDirection.CashIn.Name());
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        using var r = cmd.ExecuteReader();
        r.Read();
        return (Math.Round(r.GetDouble(0), 2), Math.Round(r.GetDouble(1), 2));
    }
}

/// <summary>One row of money out or in, as the Expenses screen lists it.</summary>
public sealed record ExpenseRow(int Id, DateTime OccurredAt, MoneyDirection Direction, string Category, string Party,
    double Amount, PaymentMode PaymentMode, string Note);
