/*
 * The data layer's jobs: the book's shape on open, the edition's machine file, products and their
 * stock, units and categories, bills, purchases, returns and the write session they all share.
 */
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace IxroVio.Tests;

public class BookTests
{
    /// <summary>
    /// Gives a test one unit and one product with an opening stock, a purchase price of 30 and a
    /// barcode padded with spaces.
    /// </summary>
    private static (ProductRepository repo, Product product, Unit unit) Stocked(AppDatabase db, double opening = 10)
    {
        var unit = UnitChoice.Add(db, "Piece");
        var repo = new ProductRepository(db);
        // ByBarcode later finds this product by "8901", so the spaces around the barcode do not
        // survive the save.
        var id = repo.Create("Soap", unit.Id, 40, openingStock: opening, purchasePrice: 30, barcode: " 8901 ");
        return (repo, repo.ListAll().Single(p => p.Product.Id == id).Product, unit);
    }

    private static DraftLine Line(Product p, Unit u, double qty, double rate = 40) =>
        new() { Product = p, Unit = u, Qty = qty, Rate = rate };

    private static long Scalar(AppDatabase db, string sql)
    {
        using var cmd = db.Command(sql);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public void NewBookOpensWithTheSchemaAndAnOlderOneIsCaughtUp()
    {
        // A brand-new file opens with the schema in place and no records.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        using (var fresh = AppDatabase.Open(path))
            Assert.Equal(0, fresh.RecordCount());

        // An older book: the first schema only, a capitalised status and a sale move counted twice.
        var old = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        // The older book is built straight through SQLite from the schema embedded in the app,
        // with a sale line of quantity 2 in a one-piece unit whose move still says 24 base units.
        using (var raw = new SqliteConnection("Data Source=" + old))
        {
            raw.Open();
            using var stream = typeof(AppDatabase).Assembly.GetManifestResourceStream("IxroVio.schema.sql")!;
            using var cmd = raw.CreateCommand();
            cmd.CommandText = new StreamReader(stream).ReadToEnd() +
                "INSERT INTO units (sync_id, code, name) VALUES ('u', 'pcs', 'Piece');" +
                "INSERT INTO products (sync_id, name, item_no, unit_id) VALUES ('p', 'Soap', 1, 1);" +
                "INSERT INTO sales (sync_id, invoice_no, occurred_at, status, payment_mode) VALUES ('s', 'A-1', 0, 'Confirmed', 'Cash');" +
                "INSERT INTO sale_items (sync_id, sale_id, product_id, qty, unit_id, qty_base) VALUES ('i', 1, 1, 2, 1, 24);" +
                "INSERT INTO stock_moves (sync_id, product_id, qty_base, kind, ref_table, ref_id, occurred_at) VALUES ('m', 1, -24, 'sale', 'sales', 1, 0);";
            cmd.ExecuteNonQuery();
        }
        // Microsoft.Data.Sqlite pools connections; clearing the pools lets AppDatabase open the
        // file afresh.
        SqliteConnection.ClearAllPools();

        // Opening catches the book up: the sale move is rebuilt to −2 from its line, Confirmed and
        // Cash are read in the forms the code uses, no firm is made, no bill is left waiting for a
        // number, and a flag records that the repair ran.
        using var db = AppDatabase.Open(old);
        Assert.Equal(-2, new ProductRepository(db).StockOf(1));
        Assert.Equal(DocStatus.Confirmed, new SaleRepository(db).ById(1)!.Status);
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM sales WHERE payment_mode = 'cash'"));
        Assert.Empty(new StoreRepository(db).All());
        Assert.Equal(0, Scalar(db, "SELECT number_pending FROM sales"));
        Assert.True(db.GetFlag("stock.qtyBaseRepaired"));
    }

    [Fact]
    public void EditionBookKeepsThisComputersSettingsButNotTheBookMarks()
    {
        // A fresh folder per run, so the machine file starts empty.
        MachineFile.Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Only this computer's settings reach the second book; the last-pulled mark, the device
        // letter and the book's records do not.
        using (var first = AppDatabase.OpenForEdition())
        {
            first.SetSetting("printer_width_v1", "80");
            first.SetSetting("last_pulled_at_v1", "2026-01-01T00:00:00Z");
            // A plan answer in the file is never taken: each start asks the server.
            MachineFile.Remember("plan_v1", "{\"paid\":true}");
            first.SetSetting("device_letter_v1", "B");
            // A setting deleted before closing stays deleted in the next book.
            first.DeleteSetting("device_letter_v1");
        }
        using var again = AppDatabase.OpenForEdition();
        Assert.Equal("80", again.GetSetting("printer_width_v1"));
        Assert.Null(again.GetSetting("last_pulled_at_v1"));
        Assert.Null(again.GetSetting("plan_v1"));
        Assert.Null(again.GetSetting("device_letter_v1"));
        Assert.Equal(0, again.RecordCount());
    }

    [Fact]
    public void ProductStockFollowsTheLedger()
    {
        using var db = AppDatabase.OpenInMemory();
        var (repo, soap, _) = Stocked(db);
        // The first product gets item number 1, and its opening stock counts as stock.
        Assert.Equal(1, soap.ItemNo);
        Assert.Equal(10, repo.StockOf(soap.Id));

        repo.AdjustStock(soap.Id, -3, "Broken");
        // A zero adjustment writes no move: the two moves are the opening stock and the −3.
        repo.AdjustStock(soap.Id, 0, "Nothing");
        Assert.Equal(7, repo.StockByProduct()[soap.Id]);
        Assert.Equal(2, Scalar(db, "SELECT COUNT(*) FROM stock_moves"));

        Assert.Equal(soap.Id, repo.ByBarcode("8901")!.Id);
        // Archiving hides the product from the list and from barcode lookup, but its item number
        // still finds it.
        repo.SetArchived(soap.Id, true);
        Assert.Null(repo.ByBarcode("8901"));
        Assert.Empty(repo.ListAll());
        Assert.Equal(soap.Id, repo.ByItemNo(1)!.Id);

        // The counter hands out a fresh number even after the highest product is gone from view.
        Assert.Equal(2, repo.AllocateItemNo());
        // Each call hands out the next number without a product being saved in between.
        Assert.Equal(3, repo.AllocateItemNo());
    }

    [Fact]
    public void UnitsAndCategoriesAreAddedBroughtBackAndTicked()
    {
        using var db = AppDatabase.OpenInMemory();
        var repo = new ProductRepository(db);
        // Leading spaces are dropped, the name is capitalised and the unit gets the code kg.
        var kg = UnitChoice.Add(db, "  kilogram");
        Assert.Equal(("kg", "Kilogram"), (kg.Code, kg.Name));
        var box = UnitChoice.Add(db, "Box");
        // A unit name differing only in case returns the existing unit instead of a duplicate.
        Assert.Equal(kg.Id, repo.CreateUnit("KILOGRAM"));
        Assert.DoesNotContain("Kilogram", UnitChoice.NotYet(db));
        // A blank name is refused.
        Assert.Throws<ArgumentException>(() => repo.CreateUnit("   "));

        // Kg is ticked and box made the default; both are offered, kg first, so the default is
        // offered though it was not in the ticked list.
        UnitChoice.Save(db, new[] { kg }, box);
        Assert.Equal(box.Id, UnitChoice.Default(db).Id);
        Assert.Equal(new[] { kg.Id, box.Id }, UnitChoice.Offered(db).Select(u => u.Id));

        var snacks = repo.CreateCategory("Snacks");
        // Adding an archived category again, in other case and with a trailing space, brings back
        // the same row rather than making a second one.
        repo.ArchiveCategory(snacks);
        Assert.Empty(repo.ListCategories());
        Assert.Equal(snacks, repo.CreateCategory("snacks "));
        Assert.Single(repo.ListCategories());
    }

    [Fact]
    public async Task BillIsWrittenCorrectedAndCancelled()
    {
        using var db = AppDatabase.OpenInMemory();
        var (repo, soap, piece) = Stocked(db);
        var sales = new SaleRepository(db);

        // 2 × 40 = 80 less 5 off the bill is 75; the first bill is numbered A-0001, and stock
        // drops to 8.
        var id = sales.Create(new[] { Line(soap, piece, 2) }, PaymentMode.Cash, billDiscount: 5, paidAmount: 75);
        var bill = sales.ById(id)!;
        Assert.Equal(("A-0001", 80, 5, 75), (bill.InvoiceNo, bill.Subtotal, bill.DiscountAmount, bill.Total));
        Assert.Equal(8, repo.StockOf(soap.Id));

        // Once per sync id, wearing the server's placeholder until it is numbered.
        var again = await sales.CreateAsync(new[] { Line(soap, piece, 1) }, PaymentMode.Bank, saleSyncId: "s1");
        Assert.Equal(again, await sales.CreateAsync(new[] { Line(soap, piece, 1) }, PaymentMode.Bank, saleSyncId: "s1"));
        Assert.Equal(CloudNumbers.Placeholder("s1"), sales.ById(again)!.InvoiceNo);
        // The repeated call moved no stock: 8 − 1 = 7.
        Assert.Equal(7, repo.StockOf(soap.Id));

        // Editing replaces the two pieces with five: 5 × 40 = 200, and stock is 10 − 5 − 1 = 4.
        sales.Edit(id, new[] { Line(soap, piece, 5) }, PaymentMode.Cash);
        Assert.Equal(200, sales.ById(id)!.Total);
        Assert.Equal(4, repo.StockOf(soap.Id));
        Assert.Single(sales.DraftLinesOf(id, repo));

        // Cancelling puts the five back, 4 + 5 = 9, and a cancelled bill can no longer be edited.
        sales.Cancel(id);
        Assert.Equal(DocStatus.Cancelled, sales.ById(id)!.Status);
        Assert.Equal(9, repo.StockOf(soap.Id));
        Assert.Throws<InvalidOperationException>(() => sales.Edit(id, new[] { Line(soap, piece, 1) }, PaymentMode.Cash));

        // Once a payment row points at a bill, editing it is refused; a bill with no lines is
        // refused when written.
        using (var pay = db.Command("INSERT INTO payments (sync_id, sale_id, amount, occurred_at) VALUES ('p', $id, 10, 0)"))
        {
            pay.Parameters.AddWithValue("$id", again);
            pay.ExecuteNonQuery();
        }
        Assert.Throws<InvalidOperationException>(() => sales.Edit(again, new[] { Line(soap, piece, 1) }, PaymentMode.Cash));
        Assert.Throws<ArgumentException>(() => sales.Create(Array.Empty<DraftLine>(), PaymentMode.Cash));
    }

    [Fact]
    public void LineTaxAndBillTotalsFollowTheTaxModeAndRoundOff()
    {
        // Exclusive adds 18 on top of 100; inclusive finds the same 100 and 18 inside 118.
        Assert.Equal(new LineTax(100, 18, 118), LineTax.Of(100, 18, TaxMode.Exclusive));
        Assert.Equal(new LineTax(100, 18, 118), LineTax.Of(118, 18, TaxMode.Inclusive));

        var p = new Product(1, "p", "Tea", 1, null, null, "", "", null, "", null, null, 1, 0, 0, 0, false, null, null, null, false);
        var u = new Unit(1, "u", "pcs", "Piece", null, 1, false, false, 0);
        var lines = new[]
        {
            new DraftLine { Product = p, Unit = u, Qty = 3, Rate = 33.3, DiscountAmount = 1.9, TaxRatePct = 5 },
            new DraftLine { Product = p, Unit = u, Qty = 1, Rate = 118, TaxRatePct = 18, TaxMode = TaxMode.Inclusive },
        };
        // Subtotal sums the gross lines, 99.9 + 118 = 217.9, tax is 4.9 + 18 = 22.9, and the
        // round-off is the 0.1 added to reach 219.
        var totals = BillTotals.Of(lines, 2);
        // 99.9 - 1.9 = 98 + 4.9 tax = 102.9; 118 carries 18; less 2 on the bill = 218.9, rounded to 219.
        Assert.Equal((217.9, 1.9, 22.9, 219, 0.1), (totals.Subtotal, totals.LineDiscount, totals.Tax, totals.Total, totals.RoundOff));
    }

    [Fact]
    public void PurchaseRaisesStockThroughItsBatchAndSetsThePrice()
    {
        using var db = AppDatabase.OpenInMemory();
        var (repo, soap, piece) = Stocked(db, opening: 0);
        var purchases = new PurchaseRepository(db);
        var expiry = DateTime.Today.AddDays(20);
        var line = new PurchaseLine { Product = soap, Unit = piece, Qty = 10, Rate = 25, BatchNo = "B1", ExpiryDate = expiry, TaxRatePct = 18 };

        // 10 × 25 = 250 plus 18% is 295, and paying 100 leaves 195 due; the bill number is stored
        // trimmed and the product's purchase price becomes 25.
        var id = purchases.Create(new[] { line }, billNo: " 77 ", paidAmount: 100);
        Assert.Equal(10, repo.StockOf(soap.Id));
        Assert.Equal(25, repo.ByItemNo(soap.ItemNo)!.PurchasePrice);
        var row = purchases.Between(DateTime.Today, DateTime.Today.AddDays(1)).Single();
        Assert.Equal((id, "77", 295.0, 195.0), (row.Id, row.BillNo, row.Total, row.Due));

        // The same batch is found again, and a sale draws from it while it holds stock.
        purchases.Create(new[] { new PurchaseLine { Product = soap, Unit = piece, Qty = 2, Rate = 25, BatchNo = "B1", ExpiryDate = expiry } });
        var batches = new BatchRepository(db);
        // The second purchase names the same batch and expiry, so it adds to the one batch row
        // instead of making another.
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM stock_batches"));
        Assert.NotNull(batches.SoonestToExpire(soap.Id));
        // A sale of all 12 empties the batch, after which no batch is offered.
        new SaleRepository(db).Create(new[] { Line(soap, piece, 12) }, PaymentMode.Cash);
        Assert.Null(batches.SoonestToExpire(soap.Id));
    }

    [Fact]
    public void ReturnsMoveStockBothWaysAndSettle()
    {
        using var db = AppDatabase.OpenInMemory();
        var (repo, soap, piece) = Stocked(db);
        // Stock is 10 − 5 + 4 = 9 after these two; the bill is 5 × 40 = 200 with 100 paid, so 100
        // is open, and a bill with no party shows as walk-in.
        var sale = new SaleRepository(db).Create(new[] { Line(soap, piece, 5) }, PaymentMode.Cash, paidAmount: 100);
        new PurchaseRepository(db).Create(new[] { new PurchaseLine { Product = soap, Unit = piece, Qty = 4, Rate = 30 } });
        var returns = new ReturnRepository(db);

        var doc = returns.Returnable(ReturnDirection.FromCustomer).Single(d => d.Id == sale);
        Assert.Equal((100.0, "Walk-in"), (doc.Open, doc.PartyName));
        // Two restocked pieces come back, 9 + 2 = 11; settling off the balance counts the 80 as
        // paid, 100 + 80 = 180, and the line shows 2 returned.
        returns.Save(ReturnDirection.FromCustomer, doc, null,
            new[] { new ReturnLine { ProductId = soap.Id, Qty = 2, Rate = 40, Total = 80 } }, ReturnSettlement.OffBalance);
        Assert.Equal(11, repo.StockOf(soap.Id));
        Assert.Equal(180, new SaleRepository(db).ById(sale)!.PaidAmount);
        Assert.Equal(2, returns.Returnable(ReturnDirection.FromCustomer).Single(d => d.Id == sale).Lines[0].Returned);

        // Written off: back from the customer and straight out again.
        returns.Save(ReturnDirection.FromCustomer, doc, null,
            new[] { new ReturnLine { ProductId = soap.Id, Qty = 1, Rate = 40, Restock = false, Total = 40 } }, ReturnSettlement.Cash);
        // The unrestocked piece leaves stock at 11, and the cash settlement is written as 40 going
        // out.
        Assert.Equal(11, repo.StockOf(soap.Id));

        var bought = returns.Returnable(ReturnDirection.ToSupplier).Single();
        // Three go back to the supplier, 11 − 3 = 8, and the refund by bank is written as 90
        // coming in.
        returns.Save(ReturnDirection.ToSupplier, bought, null,
            new[] { new ReturnLine { ProductId = soap.Id, Qty = 3, Rate = 30, Total = 90 } }, ReturnSettlement.Bank);
        Assert.Equal(8, repo.StockOf(soap.Id));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM expenses WHERE direction = 'cashOut' AND payment_mode = 'cash' AND amount = 40"));
        Assert.Equal(1, Scalar(db, "SELECT COUNT(*) FROM expenses WHERE direction = 'cashIn' AND payment_mode = 'bank' AND amount = 90"));
    }

    [Fact]
    public void NestedWritesJoinOneTransactionAndAFailureLeavesNothing()
    {
        using var db = AppDatabase.OpenInMemory();
        var (repo, soap, piece) = Stocked(db);
        using (var outer = db.BeginWrite())
        {
            // These writes run inside the outer session and join it, so they are undone with it.
            repo.AdjustStock(soap.Id, 5, "Found");
            repo.CreateCategory("Snacks");
            // Disposed without its own Commit: everything the inner writes did goes with it.
        }
        Assert.Equal(10, repo.StockOf(soap.Id));
        Assert.Empty(repo.ListCategories());

        using (var outer = db.BeginWrite())
        {
            repo.AdjustStock(soap.Id, 5, "Found");
            // Committed this time, so the 5 stays: 15.
            outer.Commit();
        }
        Assert.Equal(15, repo.StockOf(soap.Id));

        // A counter on the cloud with nowhere to send refuses the save, and it is rolled back.
        BookGate.RequireServer = true;
        try
        {
            var refused = Assert.Throws<NotSavedException>(() => repo.AdjustStock(soap.Id, 5, "Found"));
            Assert.True(refused.Offline);
        }
        finally { BookGate.RequireServer = false; }
        // The refused save left stock at 15, and once the server is no longer required the next
        // save goes through: 16.
        Assert.Equal(15, repo.StockOf(soap.Id));
        repo.AdjustStock(soap.Id, 1, "After");
        Assert.Equal(16, repo.StockOf(soap.Id));
    }
}
