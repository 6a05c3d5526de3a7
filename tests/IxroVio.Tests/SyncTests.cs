/*
 * Saves reaching the stand-in server and the books coming back from it: bill numbers, a second
 * counter's pull, refused and lost saves, shared settings and the cloud client's calls.
 */
using System.Text.Json.Nodes;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services.Activation;
using IxroVio.Services.Sync;
using Xunit;

namespace IxroVio.Tests;

/// <summary>Saves going to the stand-in server through BookGate, and other counters reading them back.</summary>
[Collection("App")]
public class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test runs.
    /// </summary>
    private TestServer _server = null!;
    /// <summary>
    /// The key of the shop made for this test; every counter connects with it.
    /// </summary>
    private string _key = "";

    public SyncTests() => MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-tests");

    /// <summary>
    /// xUnit makes a new instance for each test, calling InitializeAsync before it and DisposeAsync
    /// after. Each test therefore gets its own server holding one shop, Corner Store.
    /// </summary>
    public async Task InitializeAsync()
    {
        _server = await TestServer.StartAsync();
        _key = _server.Data.NewShop("Corner Store");
    }

    public async Task DisposeAsync()
    {
        // BookGate is one switchboard for the whole process: leave it as a counter that never connected.
        BookGate.Send = null;
        BookGate.Settled = null;
        BookGate.RequireServer = false;
        // CloudBooks.Exchange is cleared too, and the server is disposed last.
        CloudBooks.Exchange = null;
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Each call is a new counter on the same shop. A different address lets a test keep the key
    /// but lose the server.
    /// </summary>
    private AppDatabase Counter(string address = null)
    {
        var db = AppDatabase.OpenInMemory();
        new CloudClient(db).Connect(address ?? _server.Address, _key);
        return db;
    }

    /// <summary>The answer as CloudCounter.ExchangeNow maps it.</summary>
    private static CloudBooks.ServerAnswer Answer((bool Ok, JsonObject Body, string Error, bool Unreachable) r)
        => r.Ok ? CloudBooks.ServerAnswer.Took(r.Body) : r.Unreachable ? CloudBooks.ServerAnswer.NoLine(r.Error) : CloudBooks.ServerAnswer.Refused(r.Error);

    /// <summary>Wires the gate as CloudCounter does; lose says whether this answer goes missing on the way back.</summary>
    private static void Wire(AppDatabase db, Func<bool> lose = null)
    {
        // BookGate.UseServer takes a synchronous function, so the async exchange is started on the
        // thread pool and waited for. Task.Run keeps the wait from depending on the caller's
        // context.
        var client = new CloudClient(db);
        BookGate.UseServer(p =>
        {
            var answer = Answer(Task.Run(() => client.ExchangeAsync(p)).GetAwaiter().GetResult());
            // lose is asked only after the exchange, so a lost answer is one the server has
            // already taken. With no lose, the real answer goes back.
            return lose?.Invoke() == true ? CloudBooks.ServerAnswer.NoLine("lost") : answer;
        });
    }

    private static Task<CloudBooks.PullResult> Pull(AppDatabase db)
    {
        var client = new CloudClient(db);
        // A pull needs no gate; it calls the exchange directly, with the same mapping.
        return CloudBooks.PullAsync(db, async p => Answer(await client.ExchangeAsync(p)));
    }

    /// <summary>
    /// ListAll().Single() assumes a book with no other product. Tea is priced at 10 with 5 opening
    /// stock by default.
    /// </summary>
    private static (Unit unit, Product product) Stocked(AppDatabase db, double opening = 5)
    {
        var unit = UnitChoice.Add(db, "Piece");
        var products = new ProductRepository(db);
        products.Create("Tea", unit.Id, 10, openingStock: opening);
        return (unit, products.ListAll().Single().Product);
    }

    /// <summary>
    /// One line of 2 Tea at 10, so each bill takes 2 off stock.
    /// </summary>
    private static DraftLine[] Two(Unit unit, Product product) => new[] { new DraftLine { Product = product, Unit = unit, Qty = 2, Rate = 10 } };

    private static long Count(AppDatabase db, string table)
    {
        using var cmd = db.Command("SELECT COUNT(*) FROM " + table);
        // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public async Task ABillSavedThroughTheGateWearsTheServersNumber()
    {
        using var db = Counter();
        Wire(db);
        var (unit, product) = Stocked(db);

        var sales = new SaleRepository(db);
        // Both bills go through the gate, so their numbers come from the server in sequence.
        var first = await sales.CreateAsync(Two(unit, product), PaymentMode.Cash);
        var second = await sales.CreateAsync(Two(unit, product), PaymentMode.Cash);

        Assert.Equal("INV-0001", sales.ById(first)!.InvoiceNo);
        Assert.Equal("INV-0002", sales.ById(second)!.InvoiceNo);
    }

    [Fact]
    public async Task ASecondCounterPullsTheBooksAndACancelGivesTheStockBack()
    {
        using var a = Counter();
        Wire(a);
        var (unit, product) = Stocked(a);
        var party = new PartyRepository(a).Create("Ravi", PartyKind.Customer, "98450");
        // Stock on A: 5 opening + 10 bought - 2 sold later = 13.
        new PurchaseRepository(a).Create(new[] { new PurchaseLine { Product = product, Unit = unit, Qty = 10, Rate = 6 } }, billNo: "P-7");
        using (var w = a.BeginWrite())
        {
            using var cmd = a.Command("INSERT INTO expenses (sync_id, updated_at, occurred_at, amount, note) VALUES ($s, $now, 1, 250, 'Rent')");
            // Tying the command to the open write runs the insert inside it, saved by the Commit.
            cmd.Transaction = w;
            cmd.Parameters.AddWithValue("$s", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$now", Clock.Now());
            cmd.ExecuteNonQuery();
            w.Commit();
        }
        var sale = await new SaleRepository(a).CreateAsync(Two(unit, product), PaymentMode.Cash, party);

        using var b = Counter();
        // B starts empty, so its first pull brings everything A saved.
        Assert.True((await Pull(b)).Ok);
        var theirs = new ProductRepository(b).ListAll().Single();
        Assert.Equal(13, theirs.Stock);
        Assert.Equal("Tea", theirs.Product.Name);
        var bill = new SaleRepository(b).Recent().Single();
        Assert.Equal("INV-0001", bill.InvoiceNo);
        Assert.Equal("Ravi", new PartyRepository(b).ById(bill.PartyId!.Value)!.Name);
        // One bill line, the only one A made.
        Assert.Equal(1, Count(b, "sale_items"));
        Assert.Equal("P-7", new PurchaseRepository(b).Between(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Single().BillNo);
        Assert.Equal(1, Count(b, "expenses"));

        // A cancel deletes the bill's stock moves; the pull must take them away too.
        new SaleRepository(a).Cancel(sale);
        // The second pull finds the cancel, and B's stock goes back to 13 + 2 = 15.
        Assert.True((await Pull(b)).Pulled > 0);
        Assert.Equal(15, new ProductRepository(b).StockOf(theirs.Product.Id));
        Assert.Equal(DocStatus.Cancelled, new SaleRepository(b).ById(bill.Id)!.Status);
        // A third pull with nothing new reports 0.
        Assert.Equal(0, (await Pull(b)).Pulled);
    }

    [Fact]
    public void AProductNumberedOnTwoCountersAtOnceGetsAFreeItemNumber()
    {
        using var a = Counter();
        Wire(a);
        Stocked(a);
        using var b = Counter();
        Wire(b);
        // B has not heard of A's product, so it numbers its own 1 too.
        var unit = UnitChoice.Add(b, "Kilogram");
        // Created on B while both counters are wired; the server is expected to move B's product
        // to the next free number.
        new ProductRepository(b).Create("Sugar", unit.Id, 40);

        // A's Tea holds 1, so Sugar ends up with 2.
        Assert.Equal(2, new ProductRepository(b).ListAll().Single(p => p.Product.Name == "Sugar").Product.ItemNo);
    }

    [Fact]
    public async Task EachFirmNumbersItsBillsInItsOwnSeries()
    {
        using var db = Counter();
        var api = new ShopApiClient(db);
        // The prefix is sent as "ka" and stored as KA-, upper case with a dash, as the refusal
        // below and the bill number KA-0001 show.
        Assert.True((await api.PostAsync("/api/web/firms", new { name = "Kachha Side", kind = "NonGst", prefix = "ka" })).Ok);
        // KA- is already in use, so the second firm is refused with the server's message.
        Assert.Equal("Another firm already numbers its bills KA-.", (await api.PostAsync("/api/web/firms", new { name = "Again", kind = "Gst", prefix = "KA-" })).Error);
        var main = ((JsonArray)(await api.GetAsync("/api/web/firms")).Body!).Single(f => (bool)f!["isDefault"]!)!;
        // The default firm's prefix sha comes back as SHA-.
        Assert.Equal("SHA-", (string)(await api.PostAsync($"/api/web/firms/{main["id"]}/prefix", new { prefix = "sha" })).Body!["prefix"]!);

        Wire(db);
        // The pull brings the firms down as stores, the non-GST one among them.
        await Pull(db);
        var kachha = new StoreRepository(db).All().Single(s => s.Kind == StoreKind.NonGst);
        var (unit, product) = Stocked(db);
        var sales = new SaleRepository(db);
        // A bill for the chosen store starts that firm's series at 0001. One with no store goes to
        // the default firm's SHA- series, also at 0001.
        Assert.Equal("KA-0001", sales.ById(await sales.CreateAsync(Two(unit, product), PaymentMode.Cash, storeSyncId: kachha.SyncId))!.InvoiceNo);
        Assert.Equal("SHA-0001", sales.ById(await sales.CreateAsync(Two(unit, product), PaymentMode.Cash))!.InvoiceNo);
    }

    [Fact]
    public async Task ASaveWithNoLineToTheServerIsRefusedAndLeavesNothing()
    {
        using var db = Counter("http://127.0.0.1:1");
        // Stocked runs before Wire, so the product is saved without the gate; only the bill meets
        // the dead address.
        var (unit, product) = Stocked(db);
        Wire(db);

        var refused = await Assert.ThrowsAsync<NotSavedException>(() => new SaleRepository(db).CreateAsync(Two(unit, product), PaymentMode.Cash));

        Assert.True(refused.Offline);
        // Nothing is kept: there is no bill row, and stock is still 5.
        Assert.Equal(0, Count(db, "sales"));
        Assert.Equal(5, new ProductRepository(db).StockOf(product.Id));
    }

    [Fact]
    public async Task ASaveWhoseAnswerWasLostIsNotBilledTwice()
    {
        using var a = Counter();
        var losing = false;
        // The lambda reads losing when each answer returns, so flipping the flag decides the next
        // save.
        Wire(a, () => losing);
        var (unit, product) = Stocked(a);
        PurchaseLine[] Ten() => new[] { new PurchaseLine { Product = product, Unit = unit, Qty = 10, Rate = 6 } };

        // The server takes it, the answer never comes back, and the counter keeps nothing.
        losing = true;
        Assert.Throws<NotSavedException>(() => new PurchaseRepository(a).Create(Ten()));
        Assert.Equal(0, Count(a, "purchases"));
        // Typed again on the counter: new ids, the same goods-in.
        losing = false;
        new PurchaseRepository(a).Create(Ten());

        // The bill's sync id is chosen once and passed to both tries, so both carry the same bill
        // id.
        var billId = Guid.NewGuid().ToString();
        losing = true;
        await Assert.ThrowsAsync<NotSavedException>(() => new SaleRepository(a).CreateAsync(Two(unit, product), PaymentMode.Cash, saleSyncId: billId));
        losing = false;
        var sale = await new SaleRepository(a).CreateAsync(Two(unit, product), PaymentMode.Cash, saleSyncId: billId);
        // The retry still gets INV-0001, as if the lost try never happened.
        Assert.Equal("INV-0001", new SaleRepository(a).ById(sale)!.InvoiceNo);

        using var b = Counter();
        await Pull(b);
        // Both purchase tries reached the server, yet B sees one purchase and one bill.
        Assert.Equal(1, Count(b, "purchases"));
        Assert.Equal(1, Count(b, "sales"));
        // 5 + 10 bought - 2 sold = 13, so the goods-in counted once.
        Assert.Equal(13, new ProductRepository(b).StockOf(new ProductRepository(b).ListAll().Single().Product.Id));
    }

    [Fact]
    public async Task ACollectionWhoseAnswerWasLostIsKeptOnce()
    {
        using var a = Counter();
        var losing = false;
        Wire(a, () => losing);
        var (unit, product) = Stocked(a);
        var ravi = new PartyRepository(a).Create("Ravi", PartyKind.Customer);
        await new SaleRepository(a).CreateAsync(Two(unit, product), PaymentMode.Cash, ravi);

        losing = true;
        // The server takes the 15, but the answer is replaced, so Collect throws.
        Assert.Throws<NotSavedException>(() => new PaymentRepository(a).Collect(ravi, 15, PaymentMode.Cash));
        // Collected again on the counter: new ids, the same money.
        losing = false;
        new PaymentRepository(a).Collect(ravi, 15, PaymentMode.Cash);

        using var b = Counter();
        await Pull(b);
        // B holds one payment, although both collections reached the server.
        Assert.Equal(1, Count(b, "payments"));
    }

    [Fact]
    public async Task SharedSettingsAndTheShopsDetailsReachTheOtherCounter()
    {
        using var a = Counter();
        // After this, A's setting changes reach the server, as B's pull below shows.
        ShopSettingsSync.Wire(a, new ShopApiClient(a));
        a.SetSetting("tax_on_v1", "true");
        a.SetSetting("printer_width_v1", "80");
        Assert.Null(await ShopSettingsSync.SaveProfileAsync(new ShopApiClient(a),
            new Shop(0, "Ravi Traders", "Ravi", "98450", "ravi@example.com", "MG Road", null)));

        using var b = Counter();
        Assert.True(await ShopSettingsSync.PullAsync(b, new ShopApiClient(b)));
        Assert.Equal("true", b.GetSetting("tax_on_v1"));
        // tax_on_v1 travels to B but printer_width_v1 does not, so only some settings are shared.
        Assert.Null(b.GetSetting("printer_width_v1"));
        var shop = new ShopRepository(b).Get();
        // The shop's details come down with the pull too.
        Assert.Equal(("Ravi Traders", "Ravi", "MG Road"), (shop.Name, shop.OwnerName, shop.Address));
    }

    [Fact]
    public async Task CloudClientProbesConnectsSyncsTakesNumbersAndBacksUp()
    {
        using var db = AppDatabase.OpenInMemory();
        using var client = new CloudClient(db);
        // Probe returns ok, the shop's name and a null error.
        Assert.Equal((true, "Corner Store", (string)null), await client.ProbeAsync(_server.Address, _key));
        client.Connect(_server.Address, _key);
        Stocked(db);

        var outcome = await client.SyncAsync();
        Assert.True(outcome.Ok);
        Assert.Equal(3, outcome.Pushed);
        // The sync stores its waterline under last_pulled_at_v1 as ISO text, and the server's bill
        // prefix under server_number_prefix_v1.
        Assert.NotNull(SyncSerializer.FromIso(db.GetSetting("last_pulled_at_v1")));
        Assert.Equal("INV-", db.GetSetting("server_number_prefix_v1"));
        // Numbers can be taken in a block; the first two for this shop are INV-0001 and INV-0002.
        Assert.Equal(new[] { "INV-0001", "INV-0002" }, await client.TakeInvoiceNumbersAsync(2));
        Assert.Equal((true, (string)null), await client.UploadBackupAsync());

        using var other = AppDatabase.OpenInMemory();
        using var second = new CloudClient(other);
        second.Connect(_server.Address, _key);
        Assert.True((await second.SyncAsync()).Ok);
        // A second machine's first sync brings the product with its opening 5, and the shop as the
        // current store.
        Assert.Equal(5, new ProductRepository(other).ListAll().Single().Stock);
        Assert.Equal("Corner Store", new StoreRepository(other).Current()!.Name);

        // A change saved while that first sync was on the wire is stamped no later than the
        // waterline its answer brought; the next sync still sends it.
        using (var stamp = db.Command("UPDATE products SET name = 'Soap bar', updated_at = $at"))
        {
            // The change is stamped exactly at the waterline, the boundary case, and the next sync
            // must still count it as unsent.
            stamp.Parameters.AddWithValue("$at", SyncSerializer.FromIso(db.GetSetting("last_pulled_at_v1")));
            stamp.ExecuteNonQuery();
        }
        Assert.True((await client.SyncAsync()).Ok);
        using var third = Counter();
        // fresh reads the connection that Counter stored in third, and its pull shows the rename
        // reached the server.
        using var fresh = new CloudClient(third);
        Assert.True((await fresh.SyncAsync()).Ok);
        Assert.Equal("Soap bar", new ProductRepository(third).ListAll().Single().Product.Name);
    }

    [Fact]
    public async Task TheServersOwnWordsComeBackWhenItRefuses()
    {
        using var db = AppDatabase.OpenInMemory();
        using var client = new CloudClient(db);
        var probe = await client.ProbeAsync(_server.Address, "not-a-shop");
        Assert.False(probe.Ok);
        // The server's own message comes back as the error.
        Assert.Equal("This shop is not known to the server. Sign in again.", probe.Error);

        client.Connect(_server.Address, "not-a-shop");
        // Sync, backup and the web API all return that same message unchanged.
        Assert.Equal(probe.Error, (await client.SyncAsync()).Error);
        Assert.Equal(probe.Error, (await client.UploadBackupAsync()).Error);
        Assert.Equal(probe.Error, (await new ShopApiClient(db).GetAsync("/api/web/firms")).Error);
        // When nothing answers, the client gives its own message instead.
        Assert.Equal("Could not reach the cloud server.", (await client.ProbeAsync("http://127.0.0.1:1", _key)).Error);
    }
}
