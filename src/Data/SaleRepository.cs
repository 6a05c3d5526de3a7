/*
 * Records sales bills in the local SQLite database and reads them back. A bill's number comes from
 * the caller, from a server delegate, or from a counter kept in the settings table. CreateAsync
 * chooses among these and hands the result to Create, which writes the header, its lines and the
 * stock moves for tracked products inside one write transaction. Edit and Cancel rewrite or retire
 * a bill by deleting its stock moves (and, for Edit, its lines) before writing fresh ones. Bills
 * flagged number_pending get server numbers in bulk from NumberTheHeldBillsAsync, and the read
 * methods turn rows into Sale records through one shared column order.
 */
using IxroVio.Models;

namespace IxroVio.Data;

public sealed class SaleRepository
{
    /// <summary>
    /// Called with how many numbers are wanted and may return fewer, or none. Null means there is
    /// no server to ask, and AskTheServerAsync then answers with an empty list.
    /// </summary>
    private Func<int, Task<IReadOnlyList<string>>>? _serverNumbers;
    private readonly AppDatabase _db;
    public SaleRepository(AppDatabase db, Func<int, Task<IReadOnlyList<string>>>? serverNumbers = null)
    {
        _serverNumbers = serverNumbers;
        _db = db;
    }

    /// <summary>
    /// The placeholder given to a bill while it waits for its real number.
    /// "#hold-" followed by the instant it was made.
    /// </summary>
    private static string HoldTicket() => "#hold-" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the numbers on this till came from the server rather than
    /// from counting locally.
    /// </summary>
    public bool NumbersComeFromTheServer() => true;


    // ─── Invoice numbering ─────────────────────────────────

    /// <summary>
    /// Takes the next number off the counter in the settings. Called when a
    /// sale is written without a number of its own.
    /// </summary>
    private string AllocateInvoiceNo()
    {
        // The label is read before the counter moves, so the bill gets the number the screen
        // showed. For example, a counter of 7 under device letter A gives "A-0007" and leaves 8 in
        // the setting.
        var invoiceNo = PeekNextInvoiceNo();
        // Reads the same setting with the same fallback as PeekNextInvoiceNo, so a missing or
        // unreadable counter yields number 1 here and stores 2.
        var next = int.TryParse(_db.GetSetting("next_invoice_no_v1"), out var n) ? n : 1;
        _db.SetSetting("next_invoice_no_v1", (next + 1).ToString());
        return invoiceNo;
    }

    /// <summary>
    /// The number the next new sale would get, without taking it. What the
    /// screen labels a brand-new bill with before it is saved.
    /// </summary>
    public string PeekNextInvoiceNo()
    {
        // A custom prefix is used exactly as written, with no dash added; only the device letter
        // (A when unset) gets the "-" separator.
        var letter = _db.GetSetting("device_letter_v1") ?? "A";
        var custom = _db.GetSetting("invoice_prefix_v1");
        var prefix = string.IsNullOrWhiteSpace(custom) ? letter + "-" : custom;
        var next = int.TryParse(_db.GetSetting("next_invoice_no_v1"), out var n) ? n : 1;
        // D4 pads to at least four digits, so 42 under prefix "SHOP/" gives "SHOP/0042", while
        // 12345 stays five digits wide.
        return $"{prefix}{next:D4}";
    }
    /// <summary>
    /// Steps the local counter past the highest number this till has
    /// written under the given prefix.
    /// </summary>
    public void ResumeRunFor(string prefix)
    {
        // Every number starting with the prefix is scanned and the highest numeric tail wins. For
        // prefix "A-" and rows "A-0007", "A-0012" and "A-X1", the tail "X1" fails to parse and is
        // skipped, leaving 12.
        using var cmd = _db.Command("SELECT invoice_no FROM sales WHERE invoice_no LIKE $like");
        cmd.Parameters.AddWithValue("$like", prefix + "%");
        var top = 0;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var no = reader.GetString(0);
            // The slice drops exactly prefix.Length characters, and int.TryParse reads the
            // zero-padded tail "0012" as 12.
            if (int.TryParse(no[prefix.Length..], out var n) && n > top) top = n;
        }
        // The counter is overwritten, not raised, so with no matching rows it goes back to 1; in
        // the example above it becomes 13.
        _db.SetSetting("next_invoice_no_v1", (top + 1).ToString());
    }

    // ─── Writing a sale ────────────────────────────────────

    /// <summary>
    /// Writes the header row, one row per line, and one stock movement per
    /// line of a product the shop tracks — the whole bill or nothing.
    /// </summary>
    public int Create(
        IReadOnlyList<DraftLine> lines,
        PaymentMode paymentMode,
        int? partyId = null,
        double billDiscount = 0,
        double paidAmount = 0,
        string note = "",
        DateTime? occurredAt = null,
        string? storeSyncId = null,
        // Null takes the till's own count.
        string? invoiceNo = null,
        bool numberPending = false,
        // Who this bill is, independent of the number it wears.
        // Null makes one, which is what a direct call wants.
        string? syncId = null
    )
    {
        // Rejected before any transaction is opened, so an empty bill writes nothing and takes no
        // number from the counter.
        if (lines.Count == 0)
            throw new ArgumentException("A bill needs at least one line.", nameof(lines));

        // A missing time means local now, and the same instant dates the header and every stock
        // move of this bill.
        var at = occurredAt ?? DateTime.Now;
        var totals = BillTotals.Of(lines, billDiscount);

        // Nothing below is kept unless Commit is reached. Disposing an uncommitted
        // Microsoft.Data.Sqlite transaction rolls it back, so a failure on any line also undoes
        // the header and the earlier lines.
        using var tx = _db.BeginWrite();

        using (var cmd = _db.Command(
            "INSERT INTO sales " +
            "(sync_id, device_id, updated_at, invoice_no, number_pending, store_sync_id, party_id, occurred_at, " +
            "subtotal, discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, note) VALUES " +
            "($sync, $device, $now, $inv, $pending, $store, $party, $at, $sub, $disc, $tax, $round, $total, $paid, $mode, $status, $note)"))
        {
            cmd.Transaction = tx;
            // Deterministic whenever the caller set one: a sale recorded
            // twice must be the same row.
            cmd.Parameters.AddWithValue("$sync", syncId ?? Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            // When the caller supplies a number, the settings counter is left alone; only a null
            // number draws from it.
            cmd.Parameters.AddWithValue("$inv", invoiceNo ?? AllocateInvoiceNo());
            cmd.Parameters.AddWithValue("$pending", numberPending ? 1 : 0);
            cmd.Parameters.AddWithValue("$store", (object?)storeSyncId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$at", Clock.From(at));
            cmd.Parameters.AddWithValue("$sub", totals.Subtotal);
            // The stored discount is the sum of the line discounts and the bill discount, so one
            // column carries both.
            cmd.Parameters.AddWithValue("$disc", totals.LineDiscount + totals.BillDiscount);
            cmd.Parameters.AddWithValue("$tax", totals.Tax);
            cmd.Parameters.AddWithValue("$round", totals.RoundOff);
            cmd.Parameters.AddWithValue("$total", totals.Total);
            cmd.Parameters.AddWithValue("$paid", paidAmount);
            cmd.Parameters.AddWithValue("$mode", paymentMode.Name());
            // A new bill always starts Confirmed; in this class only Cancel changes the status.
            cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
            cmd.Parameters.AddWithValue("$note", note);
            cmd.ExecuteNonQuery();
        }

        // last_insert_rowid is tracked per connection, so it must run on the same connection and
        // transaction as the insert above to return the header's id.
        using var idCmd = _db.Command("SELECT last_insert_rowid()");
        idCmd.Transaction = tx;
        var saleId = Convert.ToInt32(idCmd.ExecuteScalar());

        var order = 0;
        foreach (var l in lines)
        {
            // The index is captured before order++ runs below, so the item's sync id, its
            // sort_order and its stock move's sync id share one number. The third line of sale "S"
            // becomes "S-i2" and its move "S-m2".
            var itemOrder = order;
            using var itemCmd = _db.Command(
                "INSERT INTO sale_items (sync_id, device_id, updated_at, sale_id, product_id, description, qty, unit_id, qty_base, " +
                "rate, discount_amount, tax_rate_pct, tax_amount, line_total, sort_order) VALUES " +
                "($sync, $device, $now, $sale, $product, $desc, $qty, $unit, $qtyBase, $rate, $disc, $tax, $taxAmt, $total, $order)");
            itemCmd.Transaction = tx;
            // With a caller's sync id, every child row gets a derived id, so recording the same
            // sale twice produces the same ids. Without one, each line gets a fresh GUID and its
            // stock move gets none.
            itemCmd.Parameters.AddWithValue("$sync", syncId == null ? Guid.NewGuid().ToString() : $"{syncId}-i{itemOrder}");
            itemCmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            itemCmd.Parameters.AddWithValue("$now", Clock.Now());
            itemCmd.Parameters.AddWithValue("$sale", saleId);
            itemCmd.Parameters.AddWithValue("$product", l.Product.Id);
            itemCmd.Parameters.AddWithValue("$desc", l.Product.Name);
            itemCmd.Parameters.AddWithValue("$qty", l.Qty);
            itemCmd.Parameters.AddWithValue("$unit", l.Unit.Id);
            itemCmd.Parameters.AddWithValue("$qtyBase", l.QtyBase);
            itemCmd.Parameters.AddWithValue("$rate", l.Rate);
            itemCmd.Parameters.AddWithValue("$disc", l.DiscountAmount);
            itemCmd.Parameters.AddWithValue("$tax", l.TaxRatePct);
            itemCmd.Parameters.AddWithValue("$taxAmt", l.Tax);
            itemCmd.Parameters.AddWithValue("$total", l.Total);
            itemCmd.Parameters.AddWithValue("$order", order++);
            itemCmd.ExecuteNonQuery();

            // Untracked products get a line but no stock move.
            if (l.Product.TrackStock)
            {
                // A line that names no batch draws from the batch BatchRepository reports as
                // soonest to expire for that product.
                var batchId = l.BatchId ?? new BatchRepository(_db).SoonestToExpire(l.Product.Id);
                // Quantity goes out as a negative amount in base units. It is tied back to this
                // bill by the "sales" table name and the sale id, which is how Edit and Cancel
                // later find and delete it.
                StockRepository.InsertMove(_db, tx, l.Product.Id, -l.QtyBase, StockMoveKind.Sale,
                    "sales", saleId, l.Rate, "", at, batchId, null, syncId == null ? null : $"{syncId}-m{itemOrder}");
            }
        }

        tx.Commit();
        // The returned value is the database row id, not the invoice number.
        return saleId;
    }

    /// <summary>
    /// Saves the bill once per sync id: a sale already kept under that id
    /// is answered with its row. The number is asked of the server when no
    /// cloud gate is in charge; otherwise, or when no answer comes, the bill
    /// wears a placeholder for its sync id.
    /// </summary>
    public async Task<int> CreateAsync(
        IReadOnlyList<DraftLine> lines,
        PaymentMode paymentMode,
        int? partyId = null,
        double billDiscount = 0,
        double paidAmount = 0,
        string note = "",
        DateTime? occurredAt = null,
        string? storeSyncId = null,
        string? saleSyncId = null)
    {
        // A caller passing the same saleSyncId twice gets the first bill's row back rather than a
        // second bill. Without one, a new GUID makes every call a new bill.
        var sync = saleSyncId ?? Guid.NewGuid().ToString();
        if (IdBySyncId(sync) is int existing) return existing;

        // The server is asked only when BookGate has no Send and does not require the server. An
        // empty answer (no delegate, a failed call or no numbers) falls back to the placeholder
        // built from the sync id.
        var invoiceNo = Cloud.BookGate.Send == null && !Cloud.BookGate.RequireServer
            ? (await AskTheServerAsync(1)).FirstOrDefault() ?? Cloud.CloudNumbers.Placeholder(sync)
            : Cloud.CloudNumbers.Placeholder(sync);

        // The number is never null here, so Create leaves the local counter alone, and the row is
        // written with number_pending 0 whichever number it wears.
        return Create(lines, paymentMode, partyId, billDiscount, paidAmount, note, occurredAt, storeSyncId,
            invoiceNo, false, sync);
    }

    /// <summary>The sale a deterministic id led to, if this till has kept it.</summary>
    public int? IdBySyncId(string syncId)
    {
        using var cmd = _db.Command("SELECT id FROM sales WHERE sync_id = $sync");
        cmd.Parameters.AddWithValue("$sync", syncId);
        // SQLite returns integer columns as long, and ExecuteScalar gives null when no row
        // matches, so only a found id passes the pattern.
        return cmd.ExecuteScalar() is long id ? (int?)id : null;
    }

    /// <summary>
    /// With NumbersComeFromTheServer returning true, the local-counter branch is not taken and one
    /// server number is asked for. An empty answer stops the save with a NotSavedException marked
    /// offline. The flag in the result is false on both branches.
    /// </summary>
    private async Task<(string invoiceNo, bool numbered)> NumberAsync()
    {
        if (!NumbersComeFromTheServer()) return (AllocateInvoiceNo(), false);
        var numbers = await AskTheServerAsync(1);
        if (numbers.Count == 0)
            throw new Cloud.NotSavedException(
                "Internet not connected — this bill has not been saved and has no number yet. It is still on the screen; save it again when the line is back.",
                offline: true);
        return (numbers[0], false);
    }

    /// <summary>
    /// Asks the server for a number, tolerating a server that is not
    /// reachable or not there.
    /// </summary>
    private async Task<IReadOnlyList<string>> AskTheServerAsync(int count)
    {
        // An empty list is the only "no number" signal every caller checks, whether no delegate
        // was given or the call failed.
        if (_serverNumbers is null) return Array.Empty<string>();
        // Because the await sits inside the try, a delegate that throws and a task that faults are
        // both caught and logged here.
        try { return await _serverNumbers(count); }
        catch (Exception e)
        {
            // An unreachable server is not news worth a dialog: say so
            // where it can be found.
            App.Log("Taking a bill number from the server", e);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Gives the bills that were written offline their real numbers: one
    /// server request for as many as are waiting, in the order they were
    /// started. Returns how many were numbered. Bills the server could not
    /// number yet stay waiting; the next coming-back tries again.
    /// </summary>
    public async Task<int> NumberTheHeldBillsAsync()
    {
        // The ids are read in full and the reader is closed before the server is awaited.
        // Ascending id puts the oldest bills first in line.
        var held = new List<int>();
        using (var cmd = _db.Command("SELECT id FROM sales WHERE number_pending = 1 ORDER BY id"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) held.Add(reader.GetInt32(0));
        if (held.Count == 0) return 0;

        var numbers = await AskTheServerAsync(held.Count);
        // When the server gives nothing, every held bill stays pending and nothing is written.
        if (numbers.Count == 0) return 0;

        // Numbers pair with bills in order, and the shorter list sets the count. With five held
        // bills and three numbers, the three lowest ids are numbered and two stay pending; surplus
        // numbers go unused.
        var numbered = Math.Min(held.Count, numbers.Count);
        for (var i = 0; i < numbered; i++)
        {
            // Each update runs on its own rather than in one transaction, so a failure partway
            // leaves the bills already numbered as they are.
            using var update = _db.Command(
                "UPDATE sales SET invoice_no = $no, number_pending = 0, updated_at = $now WHERE id = $id");
            update.Parameters.AddWithValue("$no", numbers[i]);
            update.Parameters.AddWithValue("$now", Clock.Now());
            update.Parameters.AddWithValue("$id", held[i]);
            update.ExecuteNonQuery();
        }
        return numbered;
    }

    /// <summary>
    /// Returns null for an unknown id. The column order here, in Recent and in Between is the same
    /// and must follow the Sale constructor's parameter order. occurred_at is stored as an integer
    /// by Clock.From and read back with Clock.ToLocal.
    /// </summary>
    public Sale? ById(int saleId)
    {
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, " +
            "subtotal, discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, note, store_sync_id, number_pending " +
            "FROM sales WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", saleId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new Sale(
            reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
            reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
            reader.GetDouble(10), reader.GetDouble(11),
            EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
            EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
            reader.GetString(14),
            reader.IsDBNull(15) ? null : reader.GetString(15),
            reader.GetInt32(16) != 0);
    }

    /// <summary>
    /// How many bills are still holding a number while they wait.
    /// </summary>
    public int HeldBillCount()
    {
        // Uses the same number_pending = 1 test as NumberTheHeldBillsAsync, so this is how many
        // bills the next run would try to number.
        using var cmd = _db.Command("SELECT COUNT(*) FROM sales WHERE number_pending = 1");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>What the next number will look like, for display before a sale is saved.</summary>
    public string NextNumberLabel()
    {
        // NumbersComeFromTheServer returns true, so the label comes from the server prefix setting
        // rather than the local counter.
        if (!NumbersComeFromTheServer()) return PeekNextInvoiceNo();
        var prefix = _db.GetSetting("server_number_prefix_v1")?.Trim();
        // Trimming first makes a whitespace-only prefix count as none. A prefix of "B-" shows as
        // "B-…".
        return !string.IsNullOrEmpty(prefix) ? $"{prefix}…" : "numbered online";
    }

    // ─── Reading sales ─────────────────────────────────────

    public List<Sale> Recent(int limit = 20)
    {
        var sales = new List<Sale>();
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, " +
            "subtotal, discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, note, store_sync_id, number_pending " +
            "FROM sales WHERE status = $status ORDER BY occurred_at DESC, id DESC LIMIT $limit");
        // Only Confirmed bills are listed, so cancelled ones drop out. Equal occurred_at values
        // fall back to id descending, putting the later-written bill first.
        cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
        cmd.Parameters.AddWithValue("$limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            sales.Add(new Sale(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
                reader.GetDouble(10), reader.GetDouble(11),
                EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
                EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
                reader.GetString(14),
                reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.GetInt32(16) != 0));
        }
        return sales;
    }

    /// <summary>
    /// Every sale in the period, newest first. With a store given, only its
    /// bills — and for the default store, the bills that name none.
    /// </summary>
    public List<Sale> Between(DateTime from, DateTime to, Store? firm = null)
    {
        var sales = new List<Sale>();
        // With no store the query is unfiltered. The default store also claims bills saved with no
        // store, so those bills still show under a store.
        var storeFilter = firm is null
            ? string.Empty
            : firm.IsDefault
                ? " AND (store_sync_id = $firm OR store_sync_id IS NULL)"
                : " AND store_sync_id = $firm";
        using var cmd = _db.Command(
            "SELECT id, sync_id, device_id, invoice_no, party_id, occurred_at, " +
            "subtotal, discount_amount, tax_amount, round_off, total, paid_amount, payment_mode, status, note, store_sync_id, number_pending " +
            "FROM sales WHERE occurred_at >= $from AND occurred_at < $to" + storeFilter + " ORDER BY occurred_at DESC, id DESC");
        // The range is half-open (from inclusive, to exclusive), so back-to-back periods never
        // count a bill twice. Unlike Recent and Today, status is not tested here, so cancelled
        // bills come back too.
        cmd.Parameters.AddWithValue("$from", Clock.From(from));
        cmd.Parameters.AddWithValue("$to", Clock.From(to));
        // $firm is bound only when the filter text above mentions it.
        if (firm is not null)
            cmd.Parameters.AddWithValue("$firm", firm.SyncId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            sales.Add(new Sale(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetInt32(4), Clock.ToLocal(reader.GetInt64(5)),
                reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8), reader.GetDouble(9),
                reader.GetDouble(10), reader.GetDouble(11),
                EnumText.Parse(reader.GetString(12), PaymentMode.Cash),
                EnumText.Parse(reader.GetString(13), DocStatus.Confirmed),
                reader.GetString(14),
                reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.GetInt32(16) != 0));
        }
        return sales;
    }

    /// <summary>Today's confirmed sales: total billed, paid, still due, and how many bills.</summary>
    public (double, double, double, int) Today()
    {
        // The day runs from local midnight to the next midnight, half-open, converted the same way
        // occurred_at was stored.
        var from = Clock.From(DateTime.Today);
        var to = Clock.From(DateTime.Today.AddDays(1));
        // An aggregate query always returns one row, and COALESCE turns the sums of an empty day
        // into 0 rather than null.
        using var cmd = _db.Command(
            "SELECT COALESCE(SUM(total), 0), COALESCE(SUM(paid_amount), 0), COUNT(*) FROM sales " +
            "WHERE status = $status AND occurred_at >= $from AND occurred_at < $to");
        cmd.Parameters.AddWithValue("$status", DocStatus.Confirmed.Name());
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return (0, 0, 0, 0);
        var total = reader.GetDouble(0);
        var paid = reader.GetDouble(1);
        // Due is the difference and goes negative when more was paid than billed. A day with 1500
        // billed and 1200 paid reports 300 due.
        return (total, paid, total - paid, reader.GetInt32(2));
    }

    /// <summary>How many payments were collected against the bill after it was written.</summary>
    public int LaterCollectionCount(int saleId)
    {
        // Counts every payments row naming this sale; Edit refuses to rewrite a bill when this is
        // above zero.
        using var cmd = _db.Command("SELECT COUNT(*) FROM payments WHERE sale_id = $id");
        cmd.Parameters.AddWithValue("$id", saleId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The bill's lines as editable draft lines, in order. A line whose
    /// product is no longer known comes back as null.
    /// </summary>
    public List<DraftLine?> DraftLinesOf(int saleId, ProductRepository products)
    {
        // Products are indexed by id once, so each line is a dictionary lookup rather than a
        // query.
        var byId = products.ListAll(true).ToDictionary(p => p.Product.Id);
        var lines = new List<DraftLine?>();
        using var cmd = _db.Command(
            "SELECT product_id, qty, rate, discount_amount, tax_rate_pct, line_total FROM sale_items WHERE sale_id = $id ORDER BY sort_order");
        cmd.Parameters.AddWithValue("$id", saleId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A line with no product id, or whose product is not in the listing, becomes a null
            // entry rather than being skipped, so positions still match sort_order.
            if (reader.IsDBNull(0) || !byId.TryGetValue(reader.GetInt32(0), out var found))
            {
                lines.Add(null);
                continue;
            }
            // The unit comes from the product listing, not from the stored unit_id. BatchId is not
            // assigned here, so saving again through Edit picks a batch with SoonestToExpire.
            lines.Add(new DraftLine
            {
                Product = found.Product,
                Unit = found.Unit,
                Qty = reader.GetDouble(1),
                Rate = reader.GetDouble(2),
                DiscountAmount = reader.GetDouble(3),
                TaxRatePct = reader.GetDouble(4),
                // The line keeps the tax mode it was written under: a taxed line whose total is no
                // more than its amount had the tax inside the price.
                TaxMode = reader.GetDouble(4) > 0 && Math.Abs(reader.GetDouble(5)
                    - (Math.Round(reader.GetDouble(1) * reader.GetDouble(2), 2) - reader.GetDouble(3))) < 0.005
                    ? TaxMode.Inclusive : TaxMode.Exclusive,
            });
        }
        return lines;
    }

    // ─── Correcting and cancelling ─────────────────────────

    /// <summary>
    /// Rewrites a bill in place: the header, every line and the stock it
    /// moved. Refused for a cancelled bill and for one money has since been
    /// collected against.
    /// </summary>
    public void Edit(
        int saleId,
        IReadOnlyList<DraftLine> lines,
        PaymentMode paymentMode,
        int? partyId = null,
        double billDiscount = 0,
        double paidAmount = 0,
        string note = "")
    {
        // All checks run before the write transaction opens, so a refused edit changes nothing.
        if (lines.Count == 0)
            throw new ArgumentException("A bill needs at least one line.", nameof(lines));

        var sale = ById(saleId)
            ?? throw new InvalidOperationException("That bill is no longer here.");
        if (sale.Status == DocStatus.Cancelled)
            throw new InvalidOperationException("A cancelled bill cannot be corrected.");
        if (LaterCollectionCount(saleId) > 0)
            throw new InvalidOperationException(
                "Money has been collected against this bill since it was written, so it cannot be rewritten. Cancel it and make a new one instead.");

        var totals = BillTotals.Of(lines, billDiscount);
        // The original sale time is kept, both on the header (which this update leaves untouched)
        // and on the new stock moves, so a corrected bill stays in its original day.
        var at = sale.OccurredAt;

        using var tx = _db.BeginWrite();

        // The invoice number, sync id, status, store and number_pending are not in this update and
        // stay as they were.
        using (var cmd = _db.Command(
            "UPDATE sales SET party_id = $party, subtotal = $sub, discount_amount = $disc, tax_amount = $tax, " +
            "round_off = $round, total = $total, paid_amount = $paid, payment_mode = $mode, note = $note, updated_at = $now " +
            "WHERE id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$party", (object?)partyId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sub", totals.Subtotal);
            cmd.Parameters.AddWithValue("$disc", totals.LineDiscount + totals.BillDiscount);
            cmd.Parameters.AddWithValue("$tax", totals.Tax);
            cmd.Parameters.AddWithValue("$round", totals.RoundOff);
            cmd.Parameters.AddWithValue("$total", totals.Total);
            cmd.Parameters.AddWithValue("$paid", paidAmount);
            cmd.Parameters.AddWithValue("$mode", paymentMode.Name());
            cmd.Parameters.AddWithValue("$note", note);
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", saleId);
            cmd.ExecuteNonQuery();
        }

        // Old lines and their stock moves are removed before new ones are written, all in the same
        // transaction. sort_order therefore starts again at 0, and stock reflects only the new
        // lines.
        using (var del = _db.Command("DELETE FROM sale_items WHERE sale_id = $id"))
        {
            del.Transaction = tx;
            del.Parameters.AddWithValue("$id", saleId);
            del.ExecuteNonQuery();
        }

        StockRepository.DeleteMovesFor(_db, tx, "sales", saleId);

        var order = 0;
        foreach (var l in lines)
        {
            using var itemCmd = _db.Command(
                "INSERT INTO sale_items (sync_id, device_id, updated_at, sale_id, product_id, description, qty, unit_id, qty_base, " +
                "rate, discount_amount, tax_rate_pct, tax_amount, line_total, sort_order) VALUES " +
                "($sync, $device, $now, $sale, $product, $desc, $qty, $unit, $qtyBase, $rate, $disc, $tax, $taxAmt, $total, $order)");
            itemCmd.Transaction = tx;
            // Rewritten lines get fresh GUIDs and their moves get no sync id, unlike the derived
            // ids Create gives when a sync id is known.
            itemCmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
            itemCmd.Parameters.AddWithValue("$device", DeviceIdentity.Current.DeviceId);
            itemCmd.Parameters.AddWithValue("$now", Clock.Now());
            itemCmd.Parameters.AddWithValue("$sale", saleId);
            itemCmd.Parameters.AddWithValue("$product", l.Product.Id);
            itemCmd.Parameters.AddWithValue("$desc", l.Product.Name);
            itemCmd.Parameters.AddWithValue("$qty", l.Qty);
            itemCmd.Parameters.AddWithValue("$unit", l.Unit.Id);
            itemCmd.Parameters.AddWithValue("$qtyBase", l.QtyBase);
            itemCmd.Parameters.AddWithValue("$rate", l.Rate);
            itemCmd.Parameters.AddWithValue("$disc", l.DiscountAmount);
            itemCmd.Parameters.AddWithValue("$tax", l.TaxRatePct);
            itemCmd.Parameters.AddWithValue("$taxAmt", l.Tax);
            itemCmd.Parameters.AddWithValue("$total", l.Total);
            itemCmd.Parameters.AddWithValue("$order", order++);
            itemCmd.ExecuteNonQuery();

            if (l.Product.TrackStock)
            {
                var batchId = l.BatchId ?? new BatchRepository(_db).SoonestToExpire(l.Product.Id);
                StockRepository.InsertMove(_db, tx, l.Product.Id, -l.QtyBase, StockMoveKind.Sale,
                    "sales", saleId, l.Rate, "", at, batchId, null, null);
            }
        }

        // If any step throws before here, the transaction is disposed uncommitted and the old bill
        // stands unchanged.
        tx.Commit();
    }

    /// <summary>Marks the bill cancelled and puts its goods back on the shelf.</summary>
    public void Cancel(int saleId)
    {
        // The bill's current status is not checked first, so cancelling twice repeats the same
        // update. Lines and totals stay; only status and updated_at change, which drops the bill
        // from Recent and Today.
        using var tx = _db.BeginWrite();
        using (var cmd = _db.Command("UPDATE sales SET status = $status, updated_at = $now WHERE id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$status", DocStatus.Cancelled.Name());
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.Parameters.AddWithValue("$id", saleId);
            cmd.ExecuteNonQuery();
        }
        // Deleting the bill's stock moves, rather than writing opposite ones, is how the goods
        // return to stock.
        StockRepository.DeleteMovesFor(_db, tx, "sales", saleId);
        tx.Commit();
    }
}
