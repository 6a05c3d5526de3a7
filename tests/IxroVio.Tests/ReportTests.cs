/*
 * The Reports screen's jobs through ReportRepository: the period's summary, the items sold and
 * the batches near or past their expiry.
 */
using IxroVio.Data;
using IxroVio.Models;
using Xunit;

namespace IxroVio.Tests;

public class ReportTests
{
    public ReportTests() => MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-tests");

    /// <summary>
    /// Every item starts with 100 in stock, so no sale in these tests runs short.
    /// </summary>
    private static (Product, Unit) Item(AppDatabase db, string name, double price)
    {
        var unit = UnitChoice.Add(db, "Piece");
        var products = new ProductRepository(db);
        var id = products.Create(name, unit.Id, price, openingStock: 100);
        return (products.ListAll().Single(p => p.Product.Id == id).Product, unit);
    }

    /// <summary>
    /// Lines are billed at the product's own sale price, so a bill comes to qty x price.
    /// </summary>
    private static int Sell(AppDatabase db, (Product P, Unit U) item, double qty, double paid, DateTime? at = null) =>
        new SaleRepository(db).Create(new List<DraftLine> { new() { Product = item.P, Unit = item.U, Qty = qty, Rate = item.P.SalePrice } },
            PaymentMode.Cash, paidAmount: paid, occurredAt: at);

    /// <summary>
    /// Writes an expenses row straight through SQL, bypassing the repository. Only sync id, time,
    /// amount and direction are set, with the time going through Clock.From.
    /// </summary>
    private static void Money(AppDatabase db, double amount, MoneyDirection direction, DateTime at)
    {
        using var cmd = db.Command("INSERT INTO expenses (sync_id, occurred_at, amount, direction) VALUES ($sync, $at, $amount, $dir)");
        cmd.Parameters.AddWithValue("$sync", Guid.NewGuid().ToString());
        cmd.Parameters.AddWithValue("$at", Clock.From(at));
        cmd.Parameters.AddWithValue("$amount", amount);
        cmd.Parameters.AddWithValue("$dir", direction.Name());
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void SummaryCountsConfirmedBillsAndMoneyOfThePeriodOnly()
    {
        using var db = AppDatabase.OpenInMemory();
        var tea = Item(db, "Tea", 100);
        var today = DateTime.Today;
        var first = Sell(db, tea, 3, paid: 300, at: today);     // first instant of the period
        Sell(db, tea, 2, paid: 50, at: today.AddHours(12));
        new SaleRepository(db).Cancel(Sell(db, tea, 5, paid: 500, at: today.AddHours(13)));
        Sell(db, tea, 1, paid: 100, at: today.AddDays(1));      // the period's end is not in it
        Sell(db, tea, 1, paid: 100, at: today.AddSeconds(-1));
        Money(db, 40, MoneyDirection.MoneyOut, today.AddHours(9));
        var returns = new ReturnRepository(db);                 // a cash refund is money out
        // The refund counts as money out and leaves the sales figure at 500.
        returns.Save(ReturnDirection.FromCustomer, returns.Returnable(ReturnDirection.FromCustomer).Single(d => d.Id == first), null,
            [new ReturnLine { ProductId = tea.Item1.Id, Qty = 1, Rate = 15, Total = 15 }], ReturnSettlement.Cash, today.AddHours(10));
        Money(db, 25, MoneyDirection.CashIn, today.AddHours(11));
        Money(db, 70, MoneyDirection.MoneyOut, today.AddDays(1));

        var s = new ReportRepository(db).Summary(today, today.AddDays(1));

        // Of the period, only the 300 bill and the 200 bill count. That gives sales 500, paid 300
        // + 50 = 350, due 150, money out 40 + the 15 refund = 55, two bills, and cash in 25. The
        // cancelled bill, the next-day items and the bill a second before midnight are left out.
        Assert.Equal(new PeriodSummary(500, 350, 150, 55, 2, 25), s);
        // 350 paid - 55 out + 25 in = 320.
        Assert.Equal(320, s.Net);
        // 500 over two bills.
        Assert.Equal(250, s.AverageBill);
    }

    [Fact]
    public void ItemsSoldAddUpConfirmedLinesBiggestAmountFirst()
    {
        using var db = AppDatabase.OpenInMemory();
        var tea = Item(db, "Tea", 10);
        var soap = Item(db, "Soap", 40);
        Sell(db, tea, 2, paid: 0);
        Sell(db, tea, 3, paid: 0);
        Sell(db, soap, 1, paid: 0);
        // Tea is 2 + 3 = 5 at 10, making 50. Soap is 1 at 40. The cancelled 9 Soap add nothing.
        new SaleRepository(db).Cancel(Sell(db, soap, 9, paid: 0));

        var lines = new ReportRepository(db).ItemsSold(DateTime.Today, DateTime.Today.AddDays(1));

        // Tea's 50 comes before Soap's 40, so the order is by amount, not by name, where Soap
        // would lead.
        Assert.Equal([new ReportLine("Tea", 5, 50), new ReportLine("Soap", 1, 40)], lines);
    }

    [Fact]
    public void ExpiringListsBatchesWithStockUpToThirtyDaysOutSoonestFirst()
    {
        using var db = AppDatabase.OpenInMemory();
        var unit = UnitChoice.Add(db, "Piece");
        var products = new ProductRepository(db);
        // No opening stock, so all of Syrup's stock comes from the batches below.
        var id = products.Create("Syrup", unit.Id, 50);
        var syrup = products.ListAll().Single(p => p.Product.Id == id).Product;
        var today = DateTime.Today;
        PurchaseLine Lot(string no, int days, double qty) =>
            new() { Product = syrup, Unit = unit, Qty = qty, Rate = 20, BatchNo = no, ExpiryDate = today.AddDays(days) };
        var purchases = new PurchaseRepository(db);
        // A expired yesterday, B is 30 days out, C is 31 and D is 10.
        purchases.Create([Lot("A", -1, 4), Lot("B", 30, 5), Lot("C", 31, 6), Lot("D", 10, 7)]);
        Sell(db, (syrup, unit), 4, paid: 0);                    // empties A, the soonest
        // E, already two days past, is bought after the sale, so its 3 stay.
        purchases.Create([Lot("E", -2, 3)]);

        var batches = new ReportRepository(db).Expiring(today);

        // E, D and B come soonest first, and the last number is days left, negative once past. A
        // has no stock left, and C's 31 days is beyond the 30-day reach.
        Assert.Equal([new ExpiringBatch("Syrup", "E", today.AddDays(-2), 3, -2),
            new ExpiringBatch("Syrup", "D", today.AddDays(10), 7, 10),
            new ExpiringBatch("Syrup", "B", today.AddDays(30), 5, 30)], batches);
    }
}
