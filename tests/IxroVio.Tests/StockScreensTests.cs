/*
 * What the Purchases and Returns screens join outside WPF: a purchase saved with a supplier added
 * by name in the same write, and part of it sent back, priced tax included and settled off what
 * is still due.
 */
using IxroVio.Data;
using IxroVio.Models;
using Xunit;

namespace IxroVio.Tests;

[Collection("App")]
public class StockScreensTests
{
    private static (AppDatabase Db, ProductWithStock Item) BookWithOneItem()
    {
        MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-tests-" + Guid.NewGuid());
        var db = AppDatabase.OpenInMemory();
        var products = new ProductRepository(db);
        products.Create("Soap", UnitChoice.Add(db, "Piece").Id, 30);
        return (db, products.ListAll().Single());
    }

    /// <summary>As PurchasesView saves: the supplier typed is added in the purchase's own write.</summary>
    private static void Buy(AppDatabase db, string supplier, params PurchaseLine[] lines)
    {
        using var write = db.BeginWrite();
        var partyId = new PartyRepository(db).Create(supplier, PartyKind.Supplier);
        new PurchaseRepository(db).Create(lines, partyId, "B-7", paidAmount: 36);
        write.Commit();
    }

    [Fact]
    public void PurchaseSentBackInPartComesOffWhatIsDue()
    {
        var (db, item) = BookWithOneItem();
        using var _ = db;
        Buy(db, "Kiran Traders",
            new PurchaseLine { Product = item.Product, Unit = item.Unit, Qty = 10, Rate = 20, TaxRatePct = 18 });

        var returns = new ReturnRepository(db);
        var doc = returns.Returnable(ReturnDirection.ToSupplier).Single();
        var line = doc.Lines.Single();
        // As ReturnsView prices a line: 4 × (20 + 36 / 10) = 94.4.
        var worth = Math.Round(4 * (line.Rate + line.TaxAmount / line.Qty), 2);
        returns.Save(ReturnDirection.ToSupplier, doc, doc.PartyId,
            new[] { new ReturnLine { ProductId = line.ProductId, Qty = 4, Rate = line.Rate, Total = worth } },
            ReturnSettlement.OffBalance);

        var row = new PurchaseRepository(db).Between(DateTime.Today, DateTime.Today.AddDays(1)).Single();
        Assert.Equal("Kiran Traders", row.Supplier);
        Assert.Equal(236 - 36 - 94.4, row.Due, 2);
        Assert.Equal(6, new ProductRepository(db).StockOf(item.Product.Id));
        // What is left to return is what the Returns screen caps the next return at.
        var again = returns.Returnable(ReturnDirection.ToSupplier).Single().Lines.Single();
        Assert.Equal(6, again.Qty - again.Returned);
    }

    [Fact]
    public void RefusedPurchaseLeavesNoNewSupplier()
    {
        var (db, _) = BookWithOneItem();
        using var book = db;
        Assert.Throws<ArgumentException>(() => Buy(db, "Kiran Traders"));
        Assert.Empty(new PartyRepository(db).List(PartyKind.Supplier));
    }
}
