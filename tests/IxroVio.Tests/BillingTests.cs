/*
 * The counter's bill without its screen: a line as the settings start it, the bill's figures and
 * its one save, the batch it takes from, a correction, and the printed layout.
 */
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using Xunit;

namespace IxroVio.Tests;

/// <summary>
/// Joins the test collection named App, whose members never run side by side; this class writes the
/// statics App.Db and MachineFile.Folder, which the save path reads.
/// </summary>
[Collection("App")]
public class BillingTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts on its own
    /// empty in-memory book.
    /// </summary>
    private readonly AppDatabase _db = AppDatabase.OpenInMemory();
    private readonly ProductRepository _products;

    public BillingTests()
    {
        // Both statics are set before any repository is made, so everything the save path reads
        // during a test points at this test's book and at a folder under the temp path.
        MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-billing-tests");
        App.Db = _db;
        _products = new ProductRepository(_db);
        // Item takes ListUnits()[0], so this unit has to exist before any product is made.
        _products.CreateUnit("Piece", "pcs");
    }

    private ProductWithStock Item(string name, double price, double taxPct = 0, double stock = 0)
    {
        // Creates the product with its opening stock, then fetches it back by the new id as a
        // ProductWithStock, the shape BillLine.For takes.
        var id = _products.Create(name, _products.ListUnits()[0].Id, price, stock, taxRatePct: taxPct);
        return _products.ListAll().Single(p => p.Product.Id == id);
    }

    /// <summary>
    /// A bare firm for BillLine.For; the tests vary only its kind, which decides whether the
    /// product's GST rate reaches the line.
    /// </summary>
    private static Store Firm(StoreKind kind) => new() { SyncId = "f", Name = "F", Kind = kind };

    [Fact]
    public void NewLineTakesThePricingModeAndTheTaxSettings()
    {
        var soap = Item("Soap", 40, taxPct: 18);

        // With no settings stored and no firm, the line takes the product's price, a quantity of
        // one and no tax, even though the product carries 18%.
        var plain = BillLine.For(_db, soap, null);
        Assert.Equal((40.0, 0.0, 1.0), (plain.Rate, plain.TaxRatePct, plain.Qty));

        // Typed pricing leaves the rate at zero for the cashier to fill in; with tax switched on
        // and set to inclusive, a GST firm's line picks up the product's 18% in that mode.
        _db.SetSetting("pricing_mode_v1", PricingModes.Store(PricingMode.Typed));
        _db.SetFlag("tax_on_v1", true);
        _db.SetSetting("tax_mode_v1", TaxMode.Inclusive.ToName());
        var typed = BillLine.For(_db, soap, Firm(StoreKind.Gst));
        Assert.Equal((0.0, 18.0, TaxMode.Inclusive), (typed.Rate, typed.TaxRatePct, typed.TaxMode));

        // A kachha firm's bill carries no GST even while the shop charges it.
        Assert.Equal(0, BillLine.For(_db, soap, Firm(StoreKind.NonGst)).TaxRatePct);
    }

    [Fact]
    public async Task BillIsSavedOnceWithItsFiguresUnderEitherTaxMode()
    {
        var rice = Item("Rice", 50, stock: 10);
        var line = BillLine.For(_db, rice, null);
        line.Qty = 2;
        line.DiscountAmount = 10;
        line.TaxRatePct = 18;
        // The 0.2 is a discount on the whole bill, taken after tax; it lands the total on a whole
        // 106, so no round-off is left.
        var exclusive = BillTotals.Of(new[] { line }, 0.2);
        // 100 less 10 is 90, and 18% on top is 16.20: 106.20, less 0.20 off the bill.
        Assert.Equal((100.0, 10.0, 16.2, 106.0, 0.0), (exclusive.Subtotal, exclusive.LineDiscount, exclusive.Tax, exclusive.Total, exclusive.RoundOff));

        var sales = new SaleRepository(_db);
        // Saving with the same sync id a second time returns the first bill's id; one recent bill
        // and stock of 10 − 2 = 8 show nothing was written or moved twice.
        var id = await sales.CreateAsync(new[] { line }, PaymentMode.Cash, billDiscount: 0.2, paidAmount: 106, saleSyncId: "bill-1");
        Assert.Equal(id, await sales.CreateAsync(new[] { line }, PaymentMode.Cash, billDiscount: 0.2, paidAmount: 106, saleSyncId: "bill-1"));
        Assert.Single(sales.Recent());
        var sale = sales.ById(id)!;
        // The saved discount folds both together: 10 off the line plus 0.2 off the bill is 10.2.
        Assert.Equal((100.0, 10.2, 16.2, 106.0), (sale.Subtotal, sale.DiscountAmount, sale.TaxAmount, sale.Total));
        Assert.Equal(8, _products.StockOf(rice.Product.Id));

        // Inclusive: 118 holds 18 of tax; half a rupee off leaves 117.50, rounded to 118.
        var inside = new DraftLine { Product = rice.Product, Unit = rice.Unit, Rate = 118, TaxRatePct = 18, TaxMode = TaxMode.Inclusive };
        var inclusive = BillTotals.Of(new[] { inside }, 0.5);
        Assert.Equal((18.0, 118.0, 0.5), (inclusive.Tax, inclusive.Total, inclusive.RoundOff));
    }

    [Fact]
    public async Task SaleTakesTheBatchThatExpiresSoonestWhileItHoldsStock()
    {
        var milk = Item("Milk", 30);
        var batches = new BatchRepository(_db);
        // All three batches go in under one write session, committed only once every move is in.
        using (var w = _db.BeginWrite())
        {
            void Receive(string no, int days, double qty)
            {
                var b = batches.FindOrCreate(w, milk.Product.Id, no, DateTime.Today.AddDays(days), 20);
                StockRepository.InsertMove(_db, w, milk.Product.Id, qty, StockMoveKind.Purchase, batchId: b);
            }
            Receive("LATE", 90, 5);
            Receive("SOON", 10, 3);
            // A batch received with no quantity has the nearest expiry but holds no stock, so
            // InStock leaves it out and orders the rest by expiry: SOON at 10 days before LATE at
            // 90.
            Receive("EMPTY", 5, 0);
            w.Commit();
        }
        Assert.Equal(new[] { "SOON", "LATE" }, batches.InStock(milk.Product.Id).Select(b => b.Label));

        // With batch tracking on, a new line is given the first batch InStock returns.
        _db.SetFlag("batch_tracking_v1", true);
        var line = BillLine.For(_db, milk, null);
        Assert.Equal(batches.InStock(milk.Product.Id)[0].BatchId, line.BatchId);
        line.Qty = 3;
        // Selling all 3 empties SOON.
        await new SaleRepository(_db).CreateAsync(new[] { line }, PaymentMode.Cash);

        // The soon batch is sold out, so the next sale is offered the late one.
        Assert.Equal(new[] { ("LATE", 5.0) }, batches.InStock(milk.Product.Id).Select(b => (b.Label, b.Qty)));
    }

    [Fact]
    public async Task CorrectedBillKeepsItsNumberAndTakesItsNewLines()
    {
        var tea = Item("Tea", 25, stock: 10);
        var sales = new SaleRepository(_db);
        var id = await sales.CreateAsync(new[] { BillLine.For(_db, tea, null) }, PaymentMode.Cash, paidAmount: 25);
        var number = sales.ById(id)!.InvoiceNo;

        // The edit replaces the bill's lines rather than adding to them: stock is 10 − 4 = 6, not
        // 10 − 1 − 4, and the total is 4 × 25 = 100.
        var lines = sales.DraftLinesOf(id, _products);
        lines[0]!.Qty = 4;
        sales.Edit(id, lines.Select(l => l!).ToList(), PaymentMode.Bank, paidAmount: 100);

        var sale = sales.ById(id)!;
        Assert.Equal((number, 100.0, PaymentMode.Bank), (sale.InvoiceNo, sale.Total, sale.PaymentMode));
        Assert.Equal(6, _products.StockOf(tea.Product.Id));
    }

    [Fact]
    public async Task CorrectionKeepsTheTaxModeTheBillWasWrittenUnder()
    {
        var coffee = Item("Coffee", 200, taxPct: 5);
        _db.SetFlag("tax_on_v1", true);
        var sales = new SaleRepository(_db);
        async Task<int> WrittenUnder(TaxMode mode)
        {
            _db.SetSetting("tax_mode_v1", mode.ToName());
            return await sales.CreateAsync(new[] { BillLine.For(_db, coffee, null) }, PaymentMode.Cash);
        }
        // Each bill is written under a different tax mode, then the setting is put back to
        // exclusive before both are reopened.
        var onTop = await WrittenUnder(TaxMode.Exclusive);
        var inside = await WrittenUnder(TaxMode.Inclusive);
        _db.SetSetting("tax_mode_v1", TaxMode.Exclusive.ToName());

        double Reopened(int id) => BillTotals.Of(sales.DraftLinesOf(id, _products).Select(l => l!).ToList(), 0).Total;
        // 200 with 5% on top gives 210 while the inclusive bill still totals 200, so reopened
        // lines keep the mode they were saved with, not the current setting.
        Assert.Equal((210.0, 200.0), (Reopened(onTop), Reopened(inside)));
    }

    [Fact]
    public void PrintedBillFitsTheRollItIsPrintedOn()
    {
        // A long address and a long item name force lines to wrap to fit the roll.
        var shop = new Shop(1, "Gupta Stores", "Ram", "98100 00000", "", "12 Main Road, a long street name that wraps, Jaipur", "08ABCDE1234F1Z5");
        var item = Item("Basmati rice, the long grained one from the hills", 50);
        var line = new DraftLine { Product = item.Product, Unit = item.Unit, Qty = 2, Rate = 50, DiscountAmount = 10, TaxRatePct = 18 };
        var bill = new BillSheet(shop, "A-0042", new DateTime(2026, 3, 1, 9, 5, 0), "Asha", new[] { line },
            BillTotals.Of(new[] { line }, 0.2), 100, PaymentMode.Cash, "Thank you, come again", "gupta@okhdfc");

        // Each pair is a roll width in millimetres and the characters a line may hold on it: 32 on
        // 58 mm, 48 on 80 mm.
        foreach (var (mm, columns) in new[] { (58, 32), (80, 48) })
        {
            var text = BillText.Of(bill, mm).Split('\n');
            Assert.All(text, l => Assert.True(l.Length <= columns, $"\"{l}\" is wider than {columns}"));
            Assert.Equal("GUPTA STORES", text[0].Trim());
            Assert.Contains(text, l => l.StartsWith("Bill A-0042") && l.EndsWith("01/03/2026 09:05"));
            // 2 × 50 = 100, less 10 is 90, plus 18% is 106.20, less 0.20 off the bill is 106.00;
            // the total line spans the full width with the figure at its right edge, and 100 paid
            // leaves 6.00 due.
            Assert.Contains(text, l => l.StartsWith("TOTAL") && l.EndsWith("106.00") && l.Length == columns);
            Assert.Contains(text, l => l.StartsWith("Due") && l.EndsWith("6.00"));
            Assert.Contains(text, l => l.Trim() == "Thank you, come again");
            Assert.Equal(columns, BillText.TestPage(mm).Split('\n')[1].Length);
        }
        // The payment link carries the bill's total; a UPI id of only whitespace yields no link at
        // all.
        Assert.Contains("am=106.00", bill.QrLink);
        Assert.Null((bill with { Upi = " " }).QrLink);
    }
}
