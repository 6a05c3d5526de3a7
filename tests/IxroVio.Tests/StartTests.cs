/*
 * The start's jobs through the stand-in server: signing in and out, the plan check, staff logins,
 * what a login may open, and the shop's details reaching the server from Setup.
 */
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Services.Activation;
using IxroVio.Services.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace IxroVio.Tests;

public class StartTests
{
    public StartTests() => MachineFile.Folder = Path.Combine(Path.GetTempPath(), "ixrovio-start-tests");

    /// <summary>A fresh book pointed at the account server at <paramref name="address"/>.</summary>
    private static AppDatabase BookAt(string address)
    {
        // Two calls give two separate books on one server, which the tests use as a second machine
        // or a later start.
        var db = AppDatabase.OpenInMemory();
        db.SetSetting("account_url_v1", address);
        return db;
    }

    [Fact]
    public async Task SignInStoresTheSessionAndConnects_SignOutClearsBoth()
    {
        await using var server = await TestServer.StartAsync();
        using var db = BookAt(server.Address);
        var account = new ActivationService(db);

        // SignInAsync returns null on success and a message to show otherwise.
        Assert.Null(await account.SignInAsync("owner@shop.test", "secret"));
        var session = ShopSessionStore.Read(db);
        Assert.True(session!.IsOwner);
        Assert.Equal("owner@shop.test", account.SignedInEmail);
        // A CloudClient made on the same book afterwards finds the server address and a shop key,
        // so signing in also connects it.
        using var cloud = new CloudClient(db);
        Assert.Equal(server.Address, cloud.BaseUrl);
        Assert.NotNull(cloud.ShopKey);

        account.SignOut();
        Assert.Null(ShopSessionStore.Read(db));
        // The client made before sign-out reports not connected after it.
        Assert.False(cloud.IsConnected);
        // The place is freed: the old token no longer gets an answer about the plan.
        db.SetSetting("shop_session_v1", System.Text.Json.JsonSerializer.Serialize(session, ShopSessionStore.Json));
        await account.RecheckAsync(true);
        // With no answer about the plan, the summary stays at its unchecked text.
        Assert.Equal("Plan not checked yet", account.Current().Summary);
    }

    [Fact]
    public async Task ARefusedOrUnreachableSignInStoresNothing()
    {
        await using var server = await TestServer.StartAsync();
        using var db = BookAt(server.Address);
        // An empty password is turned away with a message, and, as checked below, nothing is
        // stored.
        Assert.Equal("Type your email and password.", await new ActivationService(db).SignInAsync("owner@shop.test", ""));

        // Nothing answers on port 1 of the loopback address, so this sign-in cannot reach a
        // server.
        using var away = BookAt("http://127.0.0.1:1");
        Assert.Equal("Could not reach the account server.", await new ActivationService(away).SignInAsync("owner@shop.test", "secret"));
        Assert.Null(ShopSessionStore.Read(db));
        Assert.Null(ShopSessionStore.Read(away));
        // The failed sign-in also leaves the cloud client unconnected.
        Assert.False(new CloudClient(away).IsConnected);
    }

    [Fact]
    public async Task ThePlanFromTheStandInLeavesBillsRefused()
    {
        await using var server = await TestServer.StartAsync();
        using var db = BookAt(server.Address);
        var account = new ActivationService(db);
        // Nothing stored yet: no bills.
        Assert.False(account.Current().CanBill);

        // This sign-in's plan comes back unpaid, so even a signed-in book cannot bill.
        Assert.Null(await account.SignInAsync("owner@plan.test", "secret"));
        await account.RecheckAsync(false);
        var plan = account.Current();
        Assert.False(plan.CanBill);
        Assert.Contains("not paid", plan.Summary);
        Assert.Contains("bills can't be made until the plan is renewed", plan.Warning);
    }

    [Fact]
    public async Task APaidPlanLetsBillsBeMade()
    {
        // Only this test makes the stand-in answer paid, by answering the plan route before it.
        var app = CloudServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        app.Use(async (context, next) =>
        {
            // Only this exact path is answered here. Every other request goes on to the server's
            // own routes, so sign-in still works.
            if (context.Request.Path == "/api/account/plan")
                await context.Response.WriteAsJsonAsync(new { plan = "Counter plan", paid = true });
            else await next();
        });
        await app.StartAsync();
        try
        {
            // The address is read after StartAsync, when the port is known.
            using var db = BookAt(app.Urls.First());
            var account = new ActivationService(db);
            Assert.Null(await account.SignInAsync("owner@paid.test", "secret"));
            await account.RecheckAsync(true);
            // The plan name comes from the answer above, and billing is allowed.
            Assert.Equal(new Entitlement("Counter plan", null, true), account.Current());

            // Signing out forgets the plan stored for this sign-in.
            account.SignOut();
            Assert.False(account.Current().CanBill);
        }
        finally
        {
            // Stopped and disposed in finally, so the host shuts down even when an assertion
            // fails.
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public async Task StaffAddedByTheOwnerSignInToTheOwnersShopAndCanBeRemoved()
    {
        await using var server = await TestServer.StartAsync();
        using var owner = BookAt(server.Address);
        var account = new ActivationService(owner);
        Assert.Null(await account.SignInAsync("boss@staff.test", "secret"));

        Assert.True((await account.AddStaffAsync("till@staff.test", ["bill.create", "party.view"])).Ok);
        // The same email a second time is refused, whatever its permissions.
        Assert.False((await account.AddStaffAsync("till@staff.test", [])).Ok);

        using var till = BookAt(server.Address);
        var tillAccount = new ActivationService(till);
        Assert.Null(await tillAccount.SignInAsync("till@staff.test", "anything"));
        var session = ShopSessionStore.Read(till)!;
        Assert.False(session.IsOwner);
        // The permissions come back exactly as the owner gave them.
        Assert.Equal(["bill.create", "party.view"], session.Permissions);
        // Both books hold the same shop key, so the staff login works on the owner's shop.
        Assert.Equal(new CloudClient(owner).ShopKey, new CloudClient(till).ShopKey);
        // Only the owner looks after staff.
        Assert.False((await tillAccount.AddStaffAsync("other@staff.test", [])).Ok);

        var list = await account.StaffAsync();
        // The staff list is a JSON array of objects carrying an email field.
        Assert.Equal("till@staff.test", list.Body![0]!["email"]!.GetValue<string>());
        Assert.True((await account.RemoveStaffAsync("till@staff.test")).Ok);
        // After removal, the list is an empty array.
        Assert.Empty((System.Text.Json.Nodes.JsonArray)(await account.StaffAsync()).Body!);
    }

    [Fact]
    public async Task TheRecheckBringsTheSessionAsTheServerHasIt_ARemovedLoginIsSignedOut()
    {
        await using var server = await TestServer.StartAsync();
        using var owner = BookAt(server.Address);
        var account = new ActivationService(owner);
        Assert.Null(await account.SignInAsync("boss@recheck.test", "secret"));
        // SaveProfileAsync returns null when the server takes the details.
        Assert.Null(await ShopSettingsSync.SaveProfileAsync(new ShopApiClient(owner),
            new Shop(0, "Corner Store", "Asha", "98450", "", "", null)));
        await account.RecheckAsync(true);
        // The recheck replaces the stored session with the server's, which now has the shop's
        // name.
        Assert.Equal("Corner Store", ShopSessionStore.Read(owner)!.ShopName);

        Assert.True((await account.AddStaffAsync("till@recheck.test", ["bill.create"])).Ok);
        using var till = BookAt(server.Address);
        var tillAccount = new ActivationService(till);
        Assert.Null(await tillAccount.SignInAsync("till@recheck.test", "anything"));
        Assert.True((await account.RemoveStaffAsync("till@recheck.test")).Ok);

        await tillAccount.RecheckAsync(false);
        // The removed login's recheck clears its session and disconnects its cloud client.
        Assert.Null(ShopSessionStore.Read(till));
        Assert.False(new CloudClient(till).IsConnected);
    }

    [Fact]
    public async Task SetupsShopDetailsReachTheServerForTheNextStart()
    {
        await using var server = await TestServer.StartAsync();
        using var db = BookAt(server.Address);
        Assert.Null(await new ActivationService(db).SignInAsync("new@setup.test", "secret"));
        // A new shop has no name, so the start opens Setup.
        await ShopSettingsSync.PullAsync(db, new ShopApiClient(db));
        Assert.Equal("", new ShopRepository(db).Get().Name);

        Assert.Null(await ShopSettingsSync.SaveProfileAsync(new ShopApiClient(db),
            new Shop(0, "Corner Store", "Asha", "98450", "", "", null)));

        // The next start: a fresh book, signed in again, reads the name back.
        using var next = BookAt(server.Address);
        Assert.Null(await new ActivationService(next).SignInAsync("new@setup.test", "secret"));
        // PullAsync returns true here; its result on the new shop above is not checked.
        Assert.True(await ShopSettingsSync.PullAsync(next, new ShopApiClient(next)));
        Assert.Equal("Corner Store", new ShopRepository(next).Get().Name);
    }
}

/// <summary>
/// xUnit runs classes in one collection one at a time. This class sets App.Session, which is shared
/// by the whole process, so it joins the App collection.
/// </summary>
[Collection("App")]
public class WhatALoginMayOpenTests
{
    [Fact]
    public void OwnerMayOpenEverything_StaffOnlyWhatWasGiven_NoSessionNothingRestricted()
    {
        // App.Session is restored in finally, so later tests see what was there before.
        var was = App.Session;
        try
        {
            // With no session, any permission is allowed, even reports.view.
            App.Session = null;
            Assert.True(App.Can("reports.view"));
            // An owner may open any permission, even one that is listed nowhere.
            App.Session = new StoredSession { IsOwner = true, Role = "Owner" };
            Assert.True(App.Can("staff.manage"));
            // Staff get only what is listed: bill.create yes, reports.view no.
            App.Session = new StoredSession { Role = "Staff", Permissions = ["bill.create"] };
            Assert.True(App.Can("bill.create"));
            Assert.False(App.Can("reports.view"));
        }
        finally
        {
            App.Session = was;
        }
    }
}
