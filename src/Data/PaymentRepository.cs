/*
 * Money a customer brings in later against the bills they still owe on. Collect spreads one amount
 * over the party's open confirmed bills, oldest first: each bill it reaches gets a payments row for
 * its share and its paid amount raised by the same, all in one write. A payments row naming a bill
 * is what SaleRepository.LaterCollectionCount counts, so such a bill can no longer be rewritten.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class PaymentRepository
{
    private readonly AppDatabase _db;
    public PaymentRepository(AppDatabase db) => _db = db;

    /// <summary>
    /// Takes an amount from a party against its open bills, oldest first, and returns how many
    /// bills it reached. Refused when it is not above zero or more than the party owes.
    /// </summary>
    public int Collect(int partyId, double amount, PaymentMode paymentMode, string note = "", DateTime? occurredAt = null)
    {
        amount = Math.Round(amount, 2);
        if (amount <= 0) throw new ArgumentException("Type how much was paid.");

        using var w = _db.BeginWrite();

        // Read inside the write, so the open amounts are the ones the updates below start from.
        // Equal times fall back to the lower id, the bill written first.
        var open = new List<(int Id, double Open)>();
        using (var cmd = _db.Command(
            "SELECT id, total - paid_amount FROM sales WHERE party_id = $party AND status = $status " +
            "AND paid_amount < total ORDER BY occurred_at, id"))
        {
            cmd.Transaction = w;
            cmd.Parameters.AddWithValue("$party", partyId);
            cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
            using var r = cmd.ExecuteReader();
            while (r.Read()) open.Add((r.GetInt32(0), Math.Round(r.GetDouble(1), 2)));
        }

        var owed = Math.Round(open.Sum(b => b.Open), 2);
        if (owed <= 0) throw new ArgumentException("Nothing is owed on this party's bills.");
        if (amount > owed) throw new ArgumentException($"That is more than the {owed:0.00} owed.");

        var at = Clock.From(occurredAt ?? DateTime.Now);
        var left = amount;
        var reached = 0;
        foreach (var bill in open)
        {
            if (left <= 0) break;
            var share = Math.Min(left, bill.Open);
            left = Math.Round(left - share, 2);
            reached++;

            using (var pay = _db.Command(
                "INSERT INTO payments (sync_id, device_id, updated_at, sale_id, party_id, amount, payment_mode, occurred_at, note) " +
                "VALUES ($sync, $device, $now, $sale, $party, $amount, $mode, $at, $note)"))
            {
                pay.Transaction = w;
                pay.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
                pay.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
                pay.Parameters.AddWithValue("$now", Clock.Now());
                pay.Parameters.AddWithValue("$sale", bill.Id);
                pay.Parameters.AddWithValue("$party", partyId);
                pay.Parameters.AddWithValue("$amount", share);
                pay.Parameters.AddWithValue("$mode", paymentMode.Name());
                pay.Parameters.AddWithValue("$at", at);
                pay.Parameters.AddWithValue("$note", note.Trim());
                pay.ExecuteNonQuery();
            }

            using var raise = _db.Command(
                "UPDATE sales SET paid_amount = paid_amount + $share, updated_at = $now WHERE id = $id");
            raise.Transaction = w;
            raise.Parameters.AddWithValue("$share", share);
            raise.Parameters.AddWithValue("$now", Clock.Now());
            raise.Parameters.AddWithValue("$id", bill.Id);
            raise.ExecuteNonQuery();
        }

        w.Commit();
        return reached;
    }
}
