/*
 * Shows one page at a time in Host, building each page on its first visit and caching it by nav
 * tag so later visits reuse and refresh the same instance. Every route to a page goes through
 * Show, which checks MayOpen first, and a refused page falls back to billing through Bounce.
 * ApplyPermissions hides nav buttons using the same checks and closes any showing page the current
 * session may no longer open. On load the window rechecks activation, rereads the stored session,
 * redraws plan and permissions, then joins the cloud counter, pulls once and seeds the basics for
 * a shop with no units.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxroVio.Services.Activation;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Views;

namespace IxroVio;

// Decides which page is showing, and refuses to go anywhere this login or plan does not allow.
public partial class MainWindow : Window
{
    /// <summary>
    /// Supplies the plan summary, lock warning, CanBill flag and signed-in email that ShowPlan and
    /// the staff badge display.
    /// </summary>
    private readonly ActivationService _activation = new(App.Db);
    /// <summary>
    /// Keyed by nav tag, and entries are never removed, so a page keeps its state, such as a
    /// half-entered bill, across navigation.
    /// </summary>
    private readonly Dictionary<string, UserControl> _views = new();
    /// <summary>
    /// True while code checks NavBilling itself; the Checked event then reaches Navigate, which
    /// returns early, so Show runs once from the caller instead of twice.
    /// </summary>
    private bool _bouncing;

    public MainWindow()
    {
        InitializeComponent();
        Title = Edition.Product;
        // Billing is the one page MayOpen allows in every case, including counter mode, so this
        // first Show always lands.
        Show("billing");
        ShowPlan();
        ApplyPermissions();
        PreviewKeyDown += (_, e) =>
        {
            // The F-key shortcuts live up here because the billing screen is only ever the page
            // INSIDE this window, so the window is what receives the key.
            if (Host.Content is BillingView bill)
            {
                // Setting e.Handled stops the key from also reaching the focused control on the
                // page.
                switch (e.Key)
                {
                    case Key.F2: bill.SaveFromShortcut(); e.Handled = true; break;
                    case Key.F3: bill.FocusCustomerShortcut(); e.Handled = true; break;
                    case Key.F4: bill.FocusDiscountShortcut(); e.Handled = true; break;
                    case Key.F8: bill.PreviewShortcut(); e.Handled = true; break;
                    case Key.F9: bill.SaveOnlyShortcut(); e.Handled = true; break;
                    case Key.F6: bill.SwitchStoreShortcut(); e.Handled = true; break;
                    // The '/' key focuses search only when nothing is being typed into, so '/' can
                    // still be entered in a text box.
                    case Key.OemQuestion:
                        if (!IsTypingSomewhere()) { bill.FocusSearchShortcut(); e.Handled = true; }
                        break;
                }
            }
            else if (Host.Content is PurchasesView purchases && e.Key == Key.OemQuestion && !IsTypingSomewhere())
            {
                purchases.FocusSearchShortcut();
                e.Handled = true;
            }
        };

        Loaded += async (_, _) =>
        {
            // The activation recheck runs first so ShowPlan reads the updated entitlement, and the
            // session is reread after it because ApplyPermissions and MayOpen depend on
            // App.Session.
            await _activation.RecheckAsync(false);
            App.Session = ShopSessionStore.Read(App.Db);
            // A login removed, or its place freed, leaves no session here: sign in again before
            // any page works without one.
            if (App.Session == null) { BackToSignIn(signOutFirst: false); return; }
            ShowPlan();
            ApplyPermissions();
            await OpenTheShopAsync();
        };
    }

    // Walks this counter into the shop's cloud room: listens for its state and changes, pulls
    // the books once, and only then looks at the local database.
    private async Task OpenTheShopAsync()
    {
        var cloud = CloudCounter.Current;
        // With no cloud counter, no handlers are attached, nothing is pulled and no seeding
        // happens; the window works from the local database only.
        if (cloud == null) return;

        cloud.StateChanged += ShowCloudState;
        cloud.BooksChanged += _ => RedrawAfterPull();

        // The shop's own details ride the same trip the books do, before the first bill prints.
        var api = new ShopApiClient(App.Db);
        // This is assigned before the first pull below.
        cloud.AlsoPull = () => ShopSettingsSync.PullAsync(App.Db, api);

        await cloud.PullNowAsync();
        // Unlike RedrawAfterPull, this refreshes every cached page, including billing and the
        // other form pages.
        RefreshAll();

        // A shop that has been heard from but has no units in its database is new: settle the
        // basics here. The decision looks at the database, because a shop already in use
        // arrives with its own records and a new shop has none.
        if (cloud.LastHeard != null
            && new ProductRepository(App.Db).ListUnits().Count == 0)
        {
            try
            {
                // Commit is reached only if EnsureBasics finishes. Only NotSavedException is
                // caught here; any other exception leaves this async Loaded handler.
                using (var write = App.Db.BeginWrite())
                {
                    Seed.EnsureBasics(App.Db);
                    write.Commit();
                }
            }
            catch (NotSavedException ex)
            {
                // Startup carries on after a failed seed, and because the test is whether the
                // database has units, the next load of a shop still without units tries again.
                App.Log("Seeding a new cloud shop: " + ex.Message, null);
            }
        }

        // Called directly so the strip reflects the state after the first pull, whether or not
        // StateChanged was raised during it.
        ShowCloudState();
        RedrawAfterPull();
    }

    // The line under the nav bar: visible only when something needs saying.
    private void ShowCloudState()
    {
        string? note = CloudCounter.Current?.Warning;
        // Any non-null warning shows the strip, even an empty one.
        CloudStrip.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        CloudText.Text = note ?? string.Empty;
    }

    // A pull can change what a screen is showing. Redraw — but not while someone is typing into
    // something, and never over a form being filled in: rebuilding a bill half way through
    // entering it would lose what was typed.
    private void RedrawAfterPull()
    {
        // For example, a pull arriving while Reports is open and a TextBox has focus is skipped;
        // the page keeps its old figures until it is next shown, because Show refreshes on every
        // visit.
        if (Host.Content is not IRefreshable refresh
            || Host.Content is BillingView or PurchasesView or ReturnsView or SettingsView
            || IsTypingSomewhere())
        {
            return;
        }
        refresh.Refresh();
    }

    private static bool IsTypingSomewhere()
    {
        var focused = Keyboard.FocusedElement;
        // Only these three focused types count; focus on a button or list leaves both post-pull
        // redraws and the '/' shortcut active.
        return focused is TextBox or ComboBox or PasswordBox;
    }

    private void Navigate(object sender, RoutedEventArgs e)
    {
        if (Host == null || _bouncing) return;     // InitializeComponent can raise Checked before Host exists
        Show((string)((RadioButton)sender).Tag);
    }

    private void Show(string which)
    {
        if (!MayOpen(which))
        {
            // Bounce only when there is somewhere else to go.
            if (which != "billing") Bounce();
            return;
        }

        if (!_views.TryGetValue(which, out var view))
        {
            // An unknown tag gets a BillingView of its own, cached under that tag.
            view = which switch
            {
                "billing" => new BillingView(),
                "bills" => new BillsView(),
                "products" => new ProductsView(),
                "purchases" => new PurchasesView(),
                "returns" => new ReturnsView(),
                "customers" => new CustomersView(),
                "expenses" => new ExpensesView(),
                "reports" => new ReportsView(),
                "settings" => new SettingsView(),
                _ => new BillingView(),
            };
            _views[which] = view;
        }

        // The page is refreshed on every visit, new or cached, before it becomes Host.Content.
        if (view is IRefreshable refresh) refresh.Refresh();
        Host.Content = view;
        ApplyPermissions();
    }

    // For a bill opened for amendment: jump to the counter and load it. Returns the reason it
    // could not be edited, so the screen that asked can say so.
    public string? CorrectBill(int saleId)
    {
        // Checking NavBilling under _bouncing keeps Navigate from calling Show, so Show runs
        // exactly once below.
        _bouncing = true;
        try { NavBilling.IsChecked = true; }
        finally { _bouncing = false; }
        Show("billing");
        return Host.Content is BillingView billing ? billing.LoadForEdit(saleId) : "The counter could not be opened.";
    }

    // When a login has no place to land, go to the counter — which exists in every mode and on
    // every plan.
    private void Bounce()
    {
        // Returns early if a bounce is already underway. _bouncing is cleared before Show, so
        // Show's own ApplyPermissions runs normally, and since billing then passes MayOpen it does
        // not bounce again.
        if (_bouncing) return;
        _bouncing = true;
        try { NavBilling.IsChecked = true; }
        finally { _bouncing = false; }
        Show("billing");
    }

    /// <summary>
    /// Example: with no session and staff_mode_on_v1 set, "reports" returns false, so Show bounces
    /// to billing and ApplyPermissions collapses NavReports.
    /// </summary>
    private static bool MayOpen(string which)
    {
        // Counter mode: nobody is signed in and staff mode is on — only the counter-side
        // screens stay open.
        if (App.Session == null && App.Db.GetFlag("staff_mode_on_v1"))
            return which is "billing" or "bills" or "products" or "customers";

        // The same permissions the screens enforce inside themselves. This is the cheap first
        // line; a hidden nav button is not a lock.
        return which switch
        {
            // The counter is where staff work: selling is what staff DO.
            "billing" => true,
            "bills" => App.Can("bill.create") || App.Can("bill.viewall"),
            "products" => App.Can("product.view"),
            "purchases" => App.Can("purchase.manage"),
            "returns" => App.Can("salereturn.manage") || App.Can("purchasereturn.manage"),
            "customers" => App.Can("party.view"),
            "expenses" => App.Can("money.in") || App.Can("money.out"),
            "reports" => App.Can("reports.view"),
            "settings" => App.Can("settings.manage"),
            _ => true,
        };
    }

    private void ApplyPermissions()
    {
        // A missing mode setting counts as accountWithInventory, so Purchases stays visible unless
        // accountOnly is stored.
        var accountOnly = (App.Db.GetSetting("mode_v1") ?? "accountWithInventory") == "accountOnly";
        var session = App.Session;

        foreach (var (button, allowed) in new (RadioButton, bool)[]
        {
            (NavBilling, true),
            (NavBills, MayOpen("bills")),
            (NavProducts, MayOpen("products")),
            (NavPurchases, MayOpen("purchases")),
            (NavReturns, MayOpen("returns")),
            (NavCustomers, MayOpen("customers")),
            (NavExpenses, MayOpen("expenses")),
            (NavReports, MayOpen("reports")),
            (NavSettings, MayOpen("settings")),
        })
        {
            // Purchases is inventory buying: gone entirely on an account-only shop.
            bool inventoryOk = !ReferenceEquals(button, NavPurchases) || !accountOnly;
            button.Visibility = allowed && inventoryOk ? Visibility.Visible : Visibility.Collapsed;
        }

        // Who is signed in.
        ShowStaffBadge(session);

        // Whatever was showing before sign-in may be a page this login must not see — close it.
        if (Host.Content != null && !MayOpen(WhichIsShowing())) Bounce();
    }

    private string WhichIsShowing()
    {
        // Reverse lookup by reference. Content that is not in the cache reports as billing, which
        // MayOpen always allows.
        foreach (var (tag, view) in _views)
            if (ReferenceEquals(view, Host.Content)) return tag;
        return "billing";
    }

    // Who is signed in, and a way to say so.
    private void ShowStaffBadge(StoredSession? session)
    {
        // A staff login: say whose login is in the till, and that only the shop's owner decides
        // what it may open.
        if (session is { IsOwner: false })
        {
            StaffBadge.Visibility = Visibility.Visible;
            // The role is uppercased for the title. The signed-in email is shown when there is
            // one; otherwise the shop name is used.
            StaffBadgeTitle.Text = session.Role.ToUpperInvariant();
            string email = _activation.SignedInEmail;
            StaffBadgeText.Text = string.IsNullOrWhiteSpace(email)
                ? $"Signed in at {session.ShopName}. The owner sets what this login can open."
                : $"Signed in as {email}. The owner sets what this login can open.";
            return;
        }

        // Nobody signed in with staff mode on: counter mode.
        if (session == null && App.Db.GetFlag("staff_mode_on_v1"))
        {
            StaffBadge.Visibility = Visibility.Visible;
            StaffBadgeTitle.Text = "COUNTER MODE";
            StaffBadgeText.Text =
                "Takings and costs are hidden. Turn it off in Settings.";
            return;
        }

        // Owners, and any case with no session while staff mode is off, show no badge.
        StaffBadge.Visibility = Visibility.Collapsed;
    }

    private void ShowPlan()
    {
        var entitlement = _activation.Current();
        PlanText.Text = entitlement.Summary;
        EmailText.Text = _activation.SignedInEmail;

        if (LockStrip == null) return;
        var warning = entitlement.Warning;
        LockStrip.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
        if (warning != null) LockText.Text = warning;

        // Refuse new bills without touching anything else — see Entitlement.CanBill.
        App.CanBill = entitlement.CanBill;
        RefreshAll();
    }

    internal void RefreshAll()
    {
        foreach (var view in _views.Values)
            if (view is IRefreshable refresh) refresh.Refresh();
    }

    private void HowToRenew(object sender, RoutedEventArgs e)
        => MessageBox.Show(
            "Renew on retailcloud.example, signed in with the same email.\n\nOnce the payment is recorded, this app picks it up on its next check — or open Settings and sign in again to make it check now.\n\nYour bills, stock and credit are on our server and are not affected.",
            "Renewing", MessageBoxButton.OK, MessageBoxImage.Information);

    private void SignOut(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Sign out of Valvidor on this computer?\n\nYour bills, stock and credit stay on our server, and every other counter and phone goes on billing. Signing out frees this counter's place in your plan.",
                "Sign out", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        BackToSignIn(signOutFirst: true);
    }

    private void BackToSignIn(bool signOutFirst)
    {
        // A modal sign-in follows. If it succeeds, this window closes; if it is dismissed without
        // signing in, the whole application shuts down.
        if (signOutFirst) _activation.SignOut();
        var login = new SignInWindow();
        login.ShowDialog();
        if (login.SignedIn) Close(); else Application.Current?.Shutdown();
    }
}
