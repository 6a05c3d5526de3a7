/*
 * The jobs of the Bills, Customers and Expenses screens, through the repositories they call: a
 * period's bills with a cancelled one, a payment collected from a customer, money out and in.
 */
using IxroVio.Data;
using IxroVio.Models;
using Xunit;

namespace IxroVio.Tests;

public class MoneyTests
{
    public MoneyTests() => MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-money-tests");

    /// <summary>
    /// Five days ago at midnight. Bills sit at hours of this day and the days after, all in the
    /// past.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-5);

    /// <summary>A book with ten pieces of one product at 100, and one customer.</summary>
    private static (AppDatabase Db, ProductWithStock Item, int Party) Book()
    {
        var db = AppDatabase.OpenInMemory();
        var products = new ProductRepository(db);
        var id = products.Create("Soap", UnitChoice.Add(db, "Piece").Id, 100, openingStock: 10);
        return (db, products.ListAll().Single(p => p.Product.Id == id),
            new PartyRepository(db).Create("Asha", PartyKind.Customer));
    }

    /// <summary>
    /// Each piece bills at 100 out of the 10 that Book stocks, so 2 pieces make 200. Paid defaults
    /// to 0, leaving the whole bill owed.
    /// </summary>
    private static int Sell(AppDatabase db, ProductWithStock item, int? party, double qty, DateTime at, double paid = 0) =>
        new SaleRepository(db).Create(
            new List<DraftLine> { new() { Product = item.Product, Unit = item.Unit, Qty = qty, Rate = 100 } },
            PaymentMode.Cash, party, paidAmount: paid, occurredAt: at);

    [Fact]
    public void PeriodListsItsBillsNewestFirstWithACancelledOneMarkedAndItsStockBack()
    {
        var (db, item, party) = Book();
        var sales = new SaleRepository(db);
        var first = Sell(db, item, party, 3, Day.AddHours(9));
        var second = Sell(db, item, null, 1, Day.AddHours(10));
        Sell(db, item, null, 1, Day.AddDays(1));
        sales.Cancel(first);

        // The third bill is dated exactly at the end, Day + 1, and is left out: the end is not in
        // the period.
        var bills = sales.Between(Day, Day.AddDays(1));
        // Newest first, with the cancelled 9:00 bill still listed after the 10:00 one.
        Assert.Equal(new[] { second, first }, bills.Select(s => s.Id));
        Assert.Equal(DocStatus.Cancelled, bills[1].Status);
        Assert.All(bills, s => Assert.Equal(DeviceIdentity.Current.DeviceId, s.DeviceId));
        // 10 - 3 - 1 - 1 = 5, and the cancel gives back the first bill's 3, making 8.
        Assert.Equal(8, new ProductRepository(db).StockOf(item.Product.Id));
    }

    [Fact]
    public void CollectedPaymentLowersWhatIsOwedAndStopsTheBillBeingRewritten()
    {
        var (db, item, party) = Book();
        // 2 x 100 = 200 billed and 50 paid, so 150 is owed.
        var sale = Sell(db, item, party, 2, Day, paid: 50);
        Assert.Equal(150, new PartyRepository(db).Owed()[party]);

        // Collect returns 1 here and 2 in the next test: the number of bills the payment went to.
        Assert.Equal(1, new PaymentRepository(db).Collect(party, 100, PaymentMode.Cash));

        Assert.Equal(50, new PartyRepository(db).Owed()[party]);
        var line = new DraftLine { Product = item.Product, Unit = item.Unit, Qty = 1, Rate = 100 };
        // Once a collection sits on the bill, Edit throws instead of rewriting it.
        Assert.Throws<InvalidOperationException>(() =>
            new SaleRepository(db).Edit(sale, new[] { line }, PaymentMode.Cash, party));
    }

    [Fact]
    public void PaymentGoesToTheOldestOpenBillsFirstAndPassesSettledAndCancelledOnes()
    {
        var (db, item, party) = Book();
        var sales = new SaleRepository(db);
        var cancelled = Sell(db, item, party, 1, Day);
        sales.Cancel(cancelled);
        var settled = Sell(db, item, party, 1, Day.AddHours(1), paid: 100);
        var newer = Sell(db, item, party, 1, Day.AddDays(2));
        // Older is saved after newer but dated a day earlier, so the payment follows bill dates,
        // not save order.
        var older = Sell(db, item, party, 2, Day.AddDays(1), paid: 50);

        // 170 clears older's 200 - 50 = 150, then 20 goes to newer. The cancelled and settled
        // bills are passed over, so two bills are touched.
        Assert.Equal(2, new PaymentRepository(db).Collect(party, 170, PaymentMode.Bank));

        Assert.Equal(200, sales.ById(older)!.PaidAmount);
        Assert.Equal(20, sales.ById(newer)!.PaidAmount);
        Assert.Equal(0, sales.ById(cancelled)!.PaidAmount);
        Assert.Equal(0, sales.LaterCollectionCount(settled) + sales.LaterCollectionCount(cancelled));
        // Newer still owes 100 - 20 = 80, and the cancelled bill adds nothing.
        Assert.Equal(80, new PartyRepository(db).Owed()[party]);
    }

    [Fact]
    public void PaymentAboveWhatIsOwedIsRefusedAndWritesNothing()
    {
        var (db, item, party) = Book();
        var sale = Sell(db, item, party, 1, Day);

        // One unpaid piece owes 100, so 100.01 is over by 0.01 and is refused.
        Assert.Throws<ArgumentException>(() => new PaymentRepository(db).Collect(party, 100.01, PaymentMode.Cash));

        Assert.Equal(0, new SaleRepository(db).LaterCollectionCount(sale));
        Assert.Equal(100, new PartyRepository(db).Owed()[party]);
    }

    [Fact]
    public void MoneyOutAndInAreListedAndTotalledWithARefundAsMoneyOut()
    {
        var (db, item, party) = Book();
        var money = new ExpenseRepository(db);
        var rent = money.CreateCategory("Rent", MoneyDirection.MoneyOut);
        var scrap = money.CreateCategory("Scrap sale", MoneyDirection.CashIn);
        // The 999 falls on Day + 1, the period's end, so it is outside the period.
        money.Add(MoneyDirection.MoneyOut, 500, rent, null, PaymentMode.Bank, "June", Day.AddHours(9));
        money.Add(MoneyDirection.CashIn, 80, scrap, party, PaymentMode.Cash, "", Day.AddHours(11));
        money.Add(MoneyDirection.MoneyOut, 999, rent, null, PaymentMode.Cash, "", Day.AddDays(1));
        Sell(db, item, party, 1, Day, paid: 100);
        var returns = new ReturnRepository(db);
        // Refunding the one bill in cash at 10:00 adds a money-out row between the other two.
        returns.Save(ReturnDirection.FromCustomer, returns.Returnable(ReturnDirection.FromCustomer).Single(), party,
            new[] { new ReturnLine { ProductId = item.Product.Id, Qty = 1, Rate = 100, Total = 100 } },
            ReturnSettlement.Cash, Day.AddHours(10));

        var rows = money.Between(Day, Day.AddDays(1));
        // Newest first: the 11:00 scrap sale, then the 10:00 refund with no category, then the
        // 9:00 rent.
        Assert.Equal(new[] { "Scrap sale", "", "Rent" }, rows.Select(r => r.Category));
        Assert.Equal("Asha", rows[0].Party);
        Assert.Equal(MoneyDirection.CashOut, rows[1].Direction);
        // Out is 500 rent plus the 100 refund, making 600. In is the 80. The 999 is outside the
        // period.
        Assert.Equal((600, 80), money.Totals(Day, Day.AddDays(1)));
    }

    [Fact]
    public void ExpenseCategoriesKeepToTheirDirectionAndStayOutOfTheProductList()
    {
        using var db = AppDatabase.OpenInMemory();
        var money = new ExpenseRepository(db);
        var transport = money.CreateCategory("Transport", MoneyDirection.MoneyOut);

        // A name that differs only in spaces and case gives back the existing category's id.
        Assert.Equal(transport, money.CreateCategory(" transport ", MoneyDirection.MoneyOut));
        // The same name under the other direction is a separate category.
        Assert.NotEqual(transport, money.CreateCategory("Transport", MoneyDirection.CashIn));
        Assert.Equal(transport, Assert.Single(money.Categories(MoneyDirection.MoneyOut)).Id);
        Assert.Single(money.Categories(MoneyDirection.CashIn));
        // No product category was made, so the product list stays empty.
        Assert.Empty(new ProductRepository(db).ListCategories());
    }
}
