/*
 * Reads the shop's settings from App.Db and its repositories into the controls, and writes each
 * section back when a box, radio or Save button is used. The constructor hides the backup and
 * start-again sections, then calls Refresh, which the IRefreshable caller also uses and which fans
 * out to one loader per section. Handlers that store at once check _ready or a per-section filling
 * flag, so values set by the loaders are not saved back as choices. The shop profile and bill
 * prefix go to the server first, and sync runs through CloudCounter.Current or App.Sync's shared
 * lock. Each section reports through Say into its own status box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Activation;
using IxroVio.Services.Printing;
using IxroVio.Services.Sync;
using Microsoft.Win32;

namespace IxroVio.Views;

public partial class SettingsView : UserControl, IRefreshable
{
    /// <summary>
    /// False until the constructor's first Refresh has finished. Handlers that check it skip
    /// storing while that first fill sets their controls, which would otherwise write every value
    /// just read straight back to App.Db.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while ShowShopCloud builds or reselects the target list, so ShopCloudChanged does not
    /// store a selection made in code as the shopkeeper's choice.
    /// </summary>
    private bool _fillingShopCloud;
    /// <summary>
    /// Set while ShowProductFields replaces the list, so ProductFieldToggled ignores checkbox
    /// events raised by that refill.
    /// </summary>
    private bool _fillingProductFields;
    /// <summary>
    /// Each repository and client here is built once over the shared App.Db. RestoreBackup and
    /// ConfirmReset dispose that database, and the app then shuts down instead of using these
    /// again.
    /// </summary>
    private readonly ShopRepository _shop = new(App.Db);
    private readonly BackupService _backup = new(App.Db);
    private readonly GodownRepository _godowns = new(App.Db);
    private readonly CloudClient _cloud = new(App.Db);
    /// <summary>
    /// Read once when the view is constructed, not on each Refresh. ShowCloud puts it in the
    /// connected-as line when it is not blank.
    /// </summary>
    private readonly string _shopEmail = new ActivationService(App.Db).SignedInEmail;

    /// <summary>What the "Start again" box asks for. A shopkeeper clearing tap marks
    /// by accident is the thing being guarded against, not a fraud case.</summary>
    private const string ResetPassword = "112233";

    /// <summary>
    /// Sets up the fixed cloud notes, then fills every section through Refresh.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        // The app backs itself up, so nobody has to go looking for a file.
        BackupSection.Visibility = Visibility.Collapsed;
        StartAgainSection.Visibility = Visibility.Collapsed;
        // Cloud backup is gone: the master copy lives on the server.
        CloudBackupButton.Visibility = Visibility.Collapsed;
        // The records note starts collapsed in the markup and is switched on here.
        CloudBooksNote.Visibility = Visibility.Visible;
        CloudBooksText.Text = Edition.WhereTheRecordsAre;
        CloudSignalText.Text = Edition.WhenTheSignalIsGone.ToUpperInvariant();
        // The prefix belongs to the whole shop and only the server can set it, so the
        // box is shown whenever the server is numbering bills — which is now always.
        CloudPrefixPanel.Visibility = Visibility.Visible;
        // Refresh runs while _ready is still false, so the handlers guarded by it ignore the
        // Checked events raised as the boxes are filled.
        Refresh();
        _ready = true;
    }

    /// <summary>
    /// Rereads every section and sets the controls to match. After _ready is set, a box whose
    /// stored value changed elsewhere raises its handler when it is set here, and that handler
    /// writes back the value just read.
    /// </summary>
    public void Refresh()
    {
        ShowPricing();

        var shop = _shop.Get();
        ShopName.Text = shop.Name;
        OwnerName.Text = shop.OwnerName;
        Phone.Text = shop.Phone;
        Address.Text = shop.Address;
        // A shop with no GSTIN shows an empty box rather than null.
        Gstin.Text = shop.Gstin ?? string.Empty;

        LoadPrinters();
        // A stored width of 80 or more selects the second item. Anything else, including a missing
        // or unreadable setting, selects 58 mm, so "72" shows 58 mm.
        WidthBox.SelectedIndex = PaperWidth() >= 80 ? 1 : 0;
        AutoPrintBox.IsChecked = App.Db.GetFlag("desktop_print_after_saving_v1", true);
        UpiBox.Text = App.Db.GetSetting("upi_id_v1") ?? string.Empty;
        FooterLineBox.Text = App.Db.GetSetting("bill_footer_line_v1") ?? string.Empty;
        LoadTax();
        LoadCategories();
        LoadUnits();
        GodownEnabledBox.IsChecked = App.Db.GetFlag("desktop_godown_enabled_v1", false);
        // The manage panel follows the stored flag here, and GodownToggled keeps it in step
        // afterwards.
        GodownManagePanel.Visibility = GodownEnabledBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        LoadGodowns();
        BatchTrackingBox.IsChecked = App.Db.GetFlag("batch_tracking_v1", false);
        ShowBatchNote();
        QuickPicksBox.IsChecked = App.Db.GetFlag("desktop_quick_picks_enabled_v1", true);
        QuickAddItemBox.IsChecked = App.Db.GetFlag("desktop_quick_add_item_enabled_v1", true);
        QuickAddCustomerBox.IsChecked = App.Db.GetFlag("desktop_quick_add_customer_enabled_v1", true);
        SaveOptionsMenuBox.IsChecked = App.Db.GetFlag("desktop_save_options_menu_enabled_v1", true);
        // The staff-mode switch is offered only when there is no signed-in session.
        StaffModeCard.Visibility = App.Session == null ? Visibility.Visible : Visibility.Collapsed;
        StaffModeBox.IsChecked = App.Db.GetFlag("staff_mode_on_v1", false);
        // A missing mode counts as accountWithInventory, so the box is ticked unless the stored
        // mode is exactly accountOnly.
        CountStockBox.IsChecked = (App.Db.GetSetting("mode_v1") ?? "accountWithInventory") != "accountOnly";

        // ShowLastBackup also redraws the automatic-copy and off-site parts of the backup section.
        ShowLastBackup();
        ShowProductFields();
        ShowCloud();
        var canAdminister = App.Can("sync.manage");
        // The cloud card and its separator appear only when App.Can grants sync.manage.
        CloudCard.Visibility = canAdminister ? Visibility.Visible : Visibility.Collapsed;
        CloudCardRule.Visibility = canAdminister ? Visibility.Visible : Visibility.Collapsed;

        var signedIn = App.Session != null;
        ShopAdminCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // Archived stores are left out, and the picker appears only when two or more remain.
        var stores = new StoreRepository(App.Db).All().Where(s => !s.IsArchived).ToList();
        BillingAsCard.Visibility = stores.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (stores.Count > 1)
        {
            var current = new StoreRepository(App.Db).Current();
            // Stops BillingAsChanged from taking this fill as a choice and calling Choose again.
            _fillingBillingAs = true;
            BillingAsBox.ItemsSource = stores;
            BillingAsBox.DisplayMemberPath = "Name";
            // Matched by SyncId. If the current store is null or archived, nothing is selected.
            BillingAsBox.SelectedItem = stores.FirstOrDefault(s => s.SyncId == current?.SyncId);
            _fillingBillingAs = false;
        }
        FirmsButton.Visibility = App.Can("settings.manage") ? Visibility.Visible : Visibility.Collapsed;
        StaffButton.Visibility = App.Can("staff.manage") ? Visibility.Visible : Visibility.Collapsed;

        // With server numbering, NextNumberLabel is upper-cased and described as one run for the
        // firm; otherwise it is this computer's next number. Held bills are appended only when
        // HeldBillCount is above zero, reading BILL for 1 and BILLS for 3.
        var numbering = new SaleRepository(App.Db);
        var serverNumbers = numbering.NumbersComeFromTheServer();
        DeviceText.Text =
            (serverNumbers
                ? "BILLS ARE NUMBERED ONLINE, " + numbering.NextNumberLabel().ToUpperInvariant()
                  + " · ONE RUN FOR THE WHOLE FIRM · "
                : "THE NEXT BILL FROM THIS COMPUTER IS " + numbering.NextNumberLabel() + " · ")
            + Environment.MachineName.ToUpperInvariant()
            + (numbering.HeldBillCount() is var held && held > 0
                ? $" · {held} BILL{(held == 1 ? "" : "S")} WAITING FOR A NUMBER"
                : string.Empty);
    }

    /// <summary>Fills the list. A saved printer that has been uninstalled since the shop
    /// last billed is reported rather than silently dropped — the shopkeeper should see
    /// why the next bill did not print.</summary>
    private void LoadPrinters()
    {
        // An empty saved name means no printer was ever chosen, so no warning follows.
        var saved = App.Db.GetSetting("desktop_printer_name_v1") ?? string.Empty;
        var installed = ThermalPrinter.InstalledPrinters();
        PrinterBox.ItemsSource = installed;
        // Exact, case-sensitive name match. A saved printer missing from the installed list leaves
        // nothing selected, and that is what raises the warning below.
        PrinterBox.SelectedItem = installed.FirstOrDefault(p => p == saved);
        if (saved.Length > 0 && PrinterBox.SelectedItem == null)
            Say(PrintSaidBox, PrintSaidText,
                $"\"{saved}\" is not on this computer any more. Pick another one.", ok: false);
    }

    private int PaperWidth() =>
        int.TryParse(App.Db.GetSetting("printer_width_v1"), out var width) ? width : 58;

    /// <summary>
    /// Every radio's Checked lands here. The mode is read from all three, so it does not matter
    /// which one fired; Typed wins over Changeable, which wins over Fixed.
    /// </summary>
    private void PricingChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var mode = PriceTyped.IsChecked == true ? PricingMode.Typed
            : PriceChangeable.IsChecked == true ? PricingMode.Changeable
            : PricingMode.Fixed;
        App.Db.SetSetting("pricing_mode_v1", PricingModes.Store(mode));
        // The confirmation goes to the shop section's status box, since the pricing section has
        // none of its own.
        Say(ShopSaidBox, ShopSaidText, PricingModes.Summary(mode), ok: true);
    }

    private void ShowPricing()
    {
        // PricingModes.Read turns the stored string, which may be null, into a mode, and exactly
        // one radio is then set.
        var mode = PricingModes.Read(App.Db.GetSetting("pricing_mode_v1"));
        PriceFixed.IsChecked = mode == PricingMode.Fixed;
        PriceChangeable.IsChecked = mode == PricingMode.Changeable;
        PriceTyped.IsChecked = mode == PricingMode.Typed;
    }

    /// <summary>
    /// Sends the profile to the server first and saves it locally only when no warning comes back,
    /// so a refused or failed save leaves the local shop as it was.
    /// </summary>
    private async void SaveShop(object sender, RoutedEventArgs e)
    {
        var name = ShopName.Text.Trim();
        // Only the name is trimmed and required. The other fields are sent exactly as typed.
        if (name.Length == 0)
        {
            Say(ShopSaidBox, ShopSaidText, "Your shop needs a name — it prints on every bill.", ok: false);
            ShopName.Focus();
            return;
        }
        var profile = new Shop(0, name, OwnerName.Text, Phone.Text, string.Empty, Address.Text, Gstin.Text);
        // The email is copied from the stored shop because this screen has no email box. A
        // non-null return is a message to show.
        var warning = await ShopSettingsSync.SaveProfileAsync(new ShopApiClient(App.Db),
            profile with { Email = _shop.Get().Email });
        if (warning != null)
        {
            Say(ShopSaidBox, ShopSaidText, warning, ok: false);
            return;
        }
        _shop.Save(profile with { Email = _shop.Get().Email });
        Say(ShopSaidBox, ShopSaidText, "Saved. New bills will print this.", ok: true);
    }

    /// <summary>
    /// The printer, width and auto-print choices are written first, before the UPI id is checked.
    /// </summary>
    private void SavePrinter(object sender, RoutedEventArgs e)
    {
        // No selection stores an empty name, which LoadPrinters treats as no printer chosen.
        App.Db.SetSetting("desktop_printer_name_v1", PrinterBox.SelectedItem as string ?? "");
        App.Db.SetSetting("printer_width_v1", WidthBox.SelectedIndex == 1 ? "80" : "58");
        App.Db.SetFlag("desktop_print_after_saving_v1", AutoPrintBox.IsChecked == true);

        var upi = UpiBox.Text.Trim();
        // An empty UPI id skips the check and clears the stored one.
        if (upi.Length > 0 && !UpiLink.LooksValid(upi))
        {
            Say(PrintSaidBox, PrintSaidText,
                "That does not look like a UPI address. It should read something like ramesh@okhdfcbank.",
                ok: false);
            return;
        }
        App.Db.SetSetting("upi_id_v1", upi);
        // Line breaks are folded into single spaces and each piece is trimmed, so "Thank you\r\n
        // visit again " is stored as "Thank you visit again".
        App.Db.SetSetting("bill_footer_line_v1",
            string.Join(" ", FooterLineBox.Text.Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        Say(PrintSaidBox, PrintSaidText, "Saved.", ok: true);
    }

    // ------------------------------------------------------------------ gst

    private void LoadTax()
    {
        // Tax is off unless the flag has been set. Any stored mode other than Inclusive, including
        // none at all, shows Exclusive.
        var enabled = App.Db.GetFlag("tax_on_v1", false);
        TaxOnBox.IsChecked = enabled;
        if (TaxModeExtensions.FromName(App.Db.GetSetting("tax_mode_v1")) == TaxMode.Inclusive)
            TaxInclusive.IsChecked = true;
        else
            TaxExclusive.IsChecked = true;

        var rates = Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1"));
        // The parsed rates are written back in Pct form, joined by a comma and a space.
        TaxRateOptionsBox.Text = string.Join(", ", rates.Select(Pct));

        // Cleared first so that repeated Refresh calls do not pile up duplicate entries.
        TaxRateBox.Items.Clear();
        foreach (var rate in Gst.ParseRateOptions(App.Db.GetSetting("desktop_tax_rate_options_v1")))
            TaxRateBox.Items.Add(Pct(rate));
        var current = TaxRate();
        // The editable box shows the stored default even when it is not one of the listed options.
        TaxRateBox.Text = Pct(current);

        TaxPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ShowTaxExample();
    }

    /// <summary>
    /// A missing or unreadable default rate counts as 0.
    /// </summary>
    private double TaxRate() =>
        double.TryParse(App.Db.GetSetting("tax_default_rate_pct_v1"), out var rate) ? rate : 0;

    /// <summary>
    /// Whole numbers within 1e-9 print without decimals, and others print with up to two. For
    /// example, 18.0 gives "18" and 12.5 gives "12.5".
    /// </summary>
    private static string Pct(double v) => Math.Abs(v - Math.Round(v)) < 1e-9
        ? Math.Round(v).ToString("0") : v.ToString("0.##");

    /// <summary>Shows what a ₹100 item comes to under the mode and rate in the boxes, so
    /// the switch being made is stated rather than asked of the shopkeeper.</summary>
    private void ShowTaxExample()
    {
        // Returns quietly if the example text blocks have not been created yet.
        if (TaxExampleHead == null || TaxExampleBody == null) return;
        var mode = TaxInclusive.IsChecked == true ? TaxMode.Inclusive : TaxMode.Exclusive;
        // Takes the box's text with any trailing % removed, falling back to the stored default. A
        // zero or negative rate is shown as 18, so the example always shows some tax.
        var rate = double.TryParse(TaxRateBox.Text?.TrimEnd('%'), out var typed) ? typed : TaxRate();
        if (rate <= 0) rate = 18;
        // Under inclusive pricing the shown price is 100 + rate, which equals 100 × (1 +
        // rate/100). At 18% that is ₹118, the price that carries ₹100 of goods.
        var shownPrice = mode == TaxMode.Exclusive ? 100 : 100 + rate;
        // LineTax.Of splits the shown price into goods, tax and total for the chosen mode.
        var tax = LineTax.Of(shownPrice, rate, mode);

        TaxExampleHead.Text = $"AN ITEM PRICED ₹{shownPrice:F2} AT {Pct(rate)}%";
        TaxExampleBody.Text =
            $"Goods ₹{tax.Taxable:F2}   ·   Tax ₹{tax.Tax:F2}   ·   Customer pays ₹{tax.Total:F2}";
    }

    /// <summary>
    /// Only the panel's visibility changes here. The flag itself is stored by SaveTax.
    /// </summary>
    private void TaxOnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        TaxPanel.Visibility = TaxOnBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Redraws the example only. The mode is not stored until SaveTax.
    /// </summary>
    private void TaxModeChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ShowTaxExample();
    }

    private void SaveTax(object sender, RoutedEventArgs e)
    {
        var enabled = TaxOnBox.IsChecked == true;
        App.Db.SetFlag("tax_on_v1", enabled);

        // Turning tax off stores only the flag. The mode, rate list and default rate keep their
        // stored values for when tax is turned back on.
        if (!enabled)
        {
            Say(TaxSaidBox, TaxSaidText,
                "Tax off. Bills already written keep the figures they were written with.", ok: true);
            return;
        }

        var mode = TaxInclusive.IsChecked == true ? TaxMode.Inclusive : TaxMode.Exclusive;
        App.Db.SetSetting("tax_mode_v1", TaxModeExtensions.ToName(mode));

        // Splits on commas and drops empties and any trailing %, so "5%, 12 , 18" becomes 5, 12
        // and 18 and is stored as "5,12,18".
        var rates = (TaxRateOptionsBox.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimEnd('%').Trim())
            .ToList();
        if (rates.Count == 0)
        {
            Say(TaxSaidBox, TaxSaidText,
                "Give at least one GST rate — that's what the dropdown on an item offers.", ok: false);
            return;
        }
        // The first entry that is not a number, or lies outside 0 to 100, is named in the message.
        // When that happens, none of the list is stored.
        var badRate = rates.FirstOrDefault(s => !double.TryParse(s, out var v) || v is < 0 or > 100);
        if (badRate != null)
        {
            Say(TaxSaidBox, TaxSaidText,
                $"\"{badRate}\" doesn't look like a GST rate. Use figures between 0 and 100, comma-separated.",
                ok: false);
            return;
        }
        // The list is stored before the default rate is checked, so a bad default still leaves the
        // new list saved.
        App.Db.SetSetting("desktop_tax_rate_options_v1", string.Join(",", rates));

        var defaultRaw = (TaxRateBox.Text ?? string.Empty).Trim().TrimEnd('%').Trim();
        // The default must parse and lie between 0 and 100 inclusive.
        if (!double.TryParse(defaultRaw, out var rate) || rate < 0 || rate > 100)
        {
            Say(TaxSaidBox, TaxSaidText,
                "That rate does not look right. Type a figure between 0 and 100, like 18.", ok: false);
            return;
        }
        // Stored with up to two decimals, so 12.5 is saved as "12.5" and 18 as "18".
        App.Db.SetSetting("tax_default_rate_pct_v1", rate.ToString("0.##"));
        ShowTaxExample();
        Say(TaxSaidBox, TaxSaidText,
            mode == TaxMode.Inclusive
                ? "Saved. Prices you type already include tax."
                : "Saved. Tax is added on top of the prices you type.",
            ok: true);
    }

    /// <summary>
    /// Uses the width chosen in the box, not the saved one, so a width can be tried before it is
    /// saved.
    /// </summary>
    private void TestPrint(object sender, RoutedEventArgs e)
    {
        var printer = PrinterBox.SelectedItem as string;
        if (printer == null)
        {
            Say(PrintSaidBox, PrintSaidText, "Pick a printer first.", ok: false);
            return;
        }
        var width = WidthBox.SelectedIndex == 1 ? 80 : 58;
        // A null return is taken as success; anything else is the error to show.
        var error = ThermalPrinter.TestPrint(printer, width);
        Say(PrintSaidBox, PrintSaidText,
            error ?? "Sent. If the row of numbers wraps onto a second line, the paper width is set wrong.",
            ok: error == null);
    }

    /// <summary>
    /// Rereads the installed printers, which also repeats the missing-printer warning when it
    /// applies.
    /// </summary>
    private void ReloadPrinters(object sender, RoutedEventArgs e) => LoadPrinters();

    // ------------------------------------------------- automatic and off-site backup

    /// <summary>The automatic copies, and the off-site copy, are ordinary settings —
    /// read fresh each time so the toggles and the choice are what the app actually does.</summary>
    private void ShowAutoBackup()
    {
        // Automatic copies are on unless they have been turned off.
        var on = App.Db.GetFlag("auto_backup_v1", true);
        // The handlers are detached while the box is set. Otherwise setting it would run
        // AutoBackupToggled, which stores the flag and calls this method again.
        AutoBackupBox.Checked -= AutoBackupToggled;
        AutoBackupBox.Unchecked -= AutoBackupToggled;
        AutoBackupBox.IsChecked = on;
        AutoBackupBox.Checked += AutoBackupToggled;
        AutoBackupBox.Unchecked += AutoBackupToggled;

        // The folder button is enabled only when at least one copy exists.
        var copies = BackupService.BackupsIn(BackupService.AutoBackupFolder).Count;
        OpenBackupsButton.IsEnabled = copies > 0;
        // COPY is used for 1 and COPIES for more.
        AutoBackupText.Text = on
            ? copies == 0
                ? "ON. A COPY IS TAKEN THE FIRST TIME YOU OPEN VALVIDOR EACH DAY, AND THE "
                  + "LAST 3 ARE KEPT. NONE YET."
                : $"ON. {copies} {(copies == 1 ? "COPY" : "COPIES")} ON THIS COMPUTER — WHICH IS "
                  + "THE SAME DISK AS YOUR BOOKS, SO STILL PUT ONE ON A PEN DRIVE."
            : "OFF. NOTHING IS DELETED, BUT NO NEW COPIES ARE TAKEN.";
    }

    private void AutoBackupToggled(object sender, RoutedEventArgs e)
    {
        // Stores the new state, then redraws the text and the folder button from it.
        App.Db.SetFlag("auto_backup_v1", AutoBackupBox.IsChecked == true);
        ShowAutoBackup();
    }

    private void OpenBackupFolder(object sender, RoutedEventArgs e)
    {
        var folder = BackupService.AutoBackupFolder;
        // The folder is created only when the first copy is taken, so its absence means there is
        // nothing to open yet.
        if (!Directory.Exists(folder))
        {
            Say(BackupSaidBox, BackupSaidText,
                "There are no copies yet. The first is taken next time you open Valvidor.", ok: false);
            return;
        }
        // UseShellExecute makes the shell open the folder in a window instead of trying to run it
        // as a program.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    private void ShowShopCloud()
    {
        var cloud = new ShopCloudBackup(App.Db);
        var target = cloud.Target;

        // The list is built once and thereafter only its selection is moved.
        _fillingShopCloud = true;
        try
        {
            // Only None and Drive are ever added as items.
            if (ShopCloudBox.Items.Count == 0)
                foreach (var t in new[] { ShopCloudTarget.None, ShopCloudTarget.Drive })
                    ShopCloudBox.Items.Add(new ComboBoxItem
                    {
                        Content = ShopCloudTargets.Label(t),
                        Tag = t
                    });

            // If the stored target has no item in the list, the first item, None, is selected. The
            // flag keeps this fallback from reaching ShopCloudChanged and being stored as the new
            // target.
            ShopCloudBox.SelectedItem = ShopCloudBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (ShopCloudTarget)i.Tag! == target)
                ?? ShopCloudBox.Items.Cast<ComboBoxItem>().First();
        }
        finally
        {
            _fillingShopCloud = false;
        }

        // The panels follow the stored target, not the selected item.
        FirebasePanel.Visibility = target == ShopCloudTarget.Firebase ? Visibility.Visible : Visibility.Collapsed;
        DrivePanel.Visibility = target == ShopCloudTarget.Drive ? Visibility.Visible : Visibility.Collapsed;
        SendCopyButton.Visibility = target == ShopCloudTarget.None ? Visibility.Collapsed : Visibility.Visible;

        FirebaseKeyBox.Text = App.Db.GetSetting("firebase_api_key_v1") ?? "";
        FirebaseBucketBox.Text = App.Db.GetSetting("firebase_bucket_v1") ?? "";

        var drive = new GoogleDriveAuth(App.Db);
        // Without Drive configured, the connect button is disabled and the text says so. The
        // disconnect button shows only while connected.
        DriveConnectButton.IsEnabled = GoogleDriveAuth.IsConfigured;
        DriveDisconnectButton.Visibility = drive.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        DriveText.Text = !GoogleDriveAuth.IsConfigured
            ? "GOOGLE DRIVE IS NOT AVAILABLE IN THIS BUILD YET."
            : drive.IsConnected
                ? $"CONNECTED{(drive.Account.Length > 0 ? " AS " + drive.Account.ToUpperInvariant() : "")}. "
                  + "VALVIDOR CAN ONLY SEE THE FILES IT PUT THERE ITSELF."
                : "OPENS YOUR BROWSER TO CHOOSE A GOOGLE ACCOUNT. VALVIDOR ASKS FOR NOTHING BEYOND "
                  + "PUTTING ITS OWN FILES IN YOUR DRIVE.";

        // With no target, the line urges sending a copy. With a target, it shows the last upload
        // time, or says that nothing has been sent yet.
        var last = cloud.LastUpload;
        ShopCloudText.Text = target == ShopCloudTarget.None
            ? "A COPY ON THIS COMPUTER IS NO HELP IF THE COMPUTER GOES. SEND ONE TO YOUR OWN ACCOUNT — "
              + "ONLY THE BACKUP FILE GOES, AND WE CANNOT READ IT."
            : last == null
                ? "NOTHING HAS BEEN SENT YET."
                : $"LAST SENT {last:dd MMM, h:mm tt}.";
    }

    private void ShopCloudChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by ShowShopCloud itself, then stores the choice and redraws so
        // the panels match it.
        if (_fillingShopCloud || ShopCloudBox.SelectedItem is not ComboBoxItem item) return;
        new ShopCloudBackup(App.Db).SetTarget((ShopCloudTarget)item.Tag!);
        ShowShopCloud();
    }

    private void SaveFirebase(object sender, RoutedEventArgs e)
    {
        // Both values are stored trimmed, and the section is redrawn from them.
        App.Db.SetSetting("firebase_api_key_v1", FirebaseKeyBox.Text.Trim());
        App.Db.SetSetting("firebase_bucket_v1", FirebaseBucketBox.Text.Trim());
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText, "Saved. Try \"Send a copy now\".", ok: true);
    }

    private async void SendShopCloud(object sender, RoutedEventArgs e)
    {
        // Disabled for the upload. The section is redrawn afterwards so the last-sent line picks
        // up the new time.
        SendCopyButton.IsEnabled = false;
        Say(BackupSaidBox, BackupSaidText, "Sending a copy…", ok: true);
        var (ok, message) = await new ShopCloudBackup(App.Db).UploadAsync();
        SendCopyButton.IsEnabled = true;
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText, message, ok);
    }

    private async void ConnectDrive(object sender, RoutedEventArgs e)
    {
        if (!GoogleDriveAuth.IsConfigured)
        {
            Say(BackupSaidBox, BackupSaidText, "Google Drive is not available in this build yet.", ok: false);
            return;
        }

        // Disabled so a second click cannot start another browser round while one is pending.
        DriveConnectButton.IsEnabled = false;
        Say(BackupSaidBox, BackupSaidText,
            "Your browser is opening. Choose the account the copies should go to.", ok: true);
        try
        {
            // A null answer means nothing usable came back. Otherwise its two parts are passed to
            // ExchangeAsync unchanged.
            var answer = await GoogleLoopback.AskAsync();
            if (answer == null)
            {
                Say(BackupSaidBox, BackupSaidText, "Nothing came back from Google. Nothing was changed.", ok: false);
                return;
            }
            var connected = await new GoogleDriveAuth(App.Db).ExchangeAsync(answer.Value.Item1, answer.Value.Item2);
            // ExchangeAsync's result decides both the message and its colour.
            Say(BackupSaidBox, BackupSaidText,
                connected ? "Connected. Try \"Send a copy now\"." : "Google would not finish connecting. Try again.",
                connected);
        }
        catch (Exception ex)
        {
            // Any failure is logged and then shown with its message.
            App.Log("Connecting Google Drive", ex);
            Say(BackupSaidBox, BackupSaidText, "Could not connect: " + ex.Message, ok: false);
        }
        finally
        {
            // The finally runs on every path, including the early return, so the button is always
            // re-enabled and the panel redrawn.
            DriveConnectButton.IsEnabled = true;
            ShowShopCloud();
        }
    }

    private void DisconnectDrive(object sender, RoutedEventArgs e)
    {
        new GoogleDriveAuth(App.Db).Disconnect();
        ShowShopCloud();
        Say(BackupSaidBox, BackupSaidText,
            "Disconnected. The copies already in your Drive are still there.", ok: true);
    }

    // --------------------------------------------------------- product fields

    /// <summary>Product fields can be switched off. Existing products keep the
    /// values already saved against them — hiding the field only stops the Products
    /// screen asking, so nothing anyone recorded is deleted by tidying up a catalogue.</summary>
    private void ShowProductFields()
    {
        // Returns if the list control has not been created yet.
        if (ProductFieldList == null) return;
        var hidden = HiddenProductFields.Read(App.Db);
        _fillingProductFields = true;
        try
        {
            // One row per entry in ProductField.All, ticked when the hidden set shows that field.
            // Every field is listed, whether it is shown or not.
            ProductFieldList.ItemsSource = ProductField.All
                .Select(f => new ProductFieldRow(f.Key, f.Label, f.Blurb, hidden.Shows(f)))
                .ToList();
        }
        finally
        {
            _fillingProductFields = false;
        }
    }

    /// <summary>
    /// A binding row for one field. Shown has a setter so that the checkbox's two-way binding can
    /// write the tick back into it.
    /// </summary>
    private sealed class ProductFieldRow
    {
        public ProductFieldRow(string key, string label, string blurb, bool shown)
        {
            Key = key;
            Label = label;
            Blurb = blurb;
            Shown = shown;
        }
        public string Key { get; }
        public string Label { get; }
        public string Blurb { get; }
        public bool Shown { get; set; }
    }

    private void ProductFieldToggled(object sender, RoutedEventArgs e)
    {
        // Ignores events raised during the refill, and events from a box whose tag is not a known
        // field key.
        if (_fillingProductFields || sender is not CheckBox box) return;
        if (box.Tag is not string key) return;
        var field = ProductField.FromKey(key);
        if (field == null) return;
        // The rows' boxes are built after the refill flag is down, and each ticked one raises
        // Checked; a tick that matches what is stored is not a change to send.
        if (HiddenProductFields.Read(App.Db).Shows(field) == (box.IsChecked == true)) return;

        // Rereads the stored set, changes just this field and saves it. Each tick is stored at
        // once, and the other fields keep their stored state.
        HiddenProductFields.Read(App.Db)
            .WithField(field, box.IsChecked == true)
            .Save(App.Db);
    }

    // ------------------------------------------------------------------ backups

    private void ShowLastBackup()
    {
        // Also redraws the automatic and off-site parts, so every caller after a backup action
        // gets the whole section refreshed.
        ShowAutoBackup();
        ShowShopCloud();
        var last = _backup.LastBackup;
        if (last == null)
        {
            LastBackupText.Text = "You have never taken a backup.";
            return;
        }
        // Counted in calendar days, so a backup taken at 11:50 pm and viewed at 12:10 am the next
        // day reads yesterday.
        var days = (int)(DateTime.Now.Date - last.Value.Date).TotalDays;
        LastBackupText.Text = days switch
        {
            0 => $"Last backup: today, {last:h:mm tt}.",
            1 => "Last backup: yesterday.",
            _ => $"Last backup: {days} days ago, on {last:dd MMM}."
        };
    }

    private void SaveBackup(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = _backup.SuggestedName,
            Filter = "Valvidor backup (*.db)|*.db",
            Title = "Where should the backup go?"
        };
        if (dialog.ShowDialog() != true) return;

        // Export returns null on success and an error message otherwise. The last-backup line is
        // redrawn either way.
        var error = _backup.Export(dialog.FileName);
        ShowLastBackup();
        Say(BackupSaidBox, BackupSaidText,
            error ?? "Saved. Keep it somewhere that is not this computer.", ok: error == null);
    }

    private void RestoreBackup(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Valvidor backup (*.db)|*.db|All files (*.*)|*.*",
            Title = "Which backup?"
        };
        if (dialog.ShowDialog() != true) return;

        // The file is checked before any warning is shown, so an unusable file stops here with
        // nothing touched.
        var problem = BackupService.Inspect(dialog.FileName);
        if (problem != null)
        {
            Say(BackupSaidBox, BackupSaidText, problem, ok: false);
            return;
        }

        var warning = MessageBox.Show(
            "Replace everything on this computer with that backup?" + Environment.NewLine + Environment.NewLine
            + "Every bill, item and credit entry made since that backup was taken will be gone. "
            + "The current records are set aside as a file next to the database, so this can be "
            + "walked back — but not from inside the app." + Environment.NewLine + Environment.NewLine
            + "Valvidor will close and you will need to open it again.",
            "Restore from backup",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        // Cancel here is the last point at which nothing has changed.
        if (warning != MessageBoxResult.OK) return;

        // Close our file before overwriting it or Windows holds it locked.
        App.Db.Dispose();
        var error = BackupService.Restore(dialog.FileName, AppDatabase.DefaultPath);
        if (error != null)
        {
            MessageBox.Show(
                "The restore did not finish: " + error + Environment.NewLine + Environment.NewLine
                + "Please open Valvidor again and check your records before billing.",
                "Restore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Shutdown runs whether or not the restore finished, because App.Db has already been
        // disposed and the app cannot go on with it.
        Application.Current.Shutdown();
    }

    // ---------------------------------------------------------- device modes

    private void StaffModeChanged(object sender, RoutedEventArgs e)
    {
        // Has no _ready guard. When Refresh ticks the box from the stored flag, this writes the
        // same value back.
        App.Db.SetFlag("staff_mode_on_v1", StaffModeBox.IsChecked == true);
    }

    private void StockModeChanged(object sender, RoutedEventArgs e)
    {
        // mode_v1 goes to the server, so the first fill must not send it back.
        if (!_ready) return;
        // A ticked box stores accountWithInventory and an unticked one stores accountOnly; these
        // are the only two values written.
        App.Db.SetSetting("mode_v1",
            CountStockBox.IsChecked == true ? "accountWithInventory" : "accountOnly");
    }

    // ------------------------------------------------------------ categories

    /// <summary>Loads the list of shelves. It is the same list the Items screen files a
    /// product under, so naming one here is naming one everywhere.</summary>
    private void LoadCategories()
    {
        var categories = new ProductRepository(App.Db).ListCategories();
        CategoryList.ItemsSource = categories;
        // The empty note is shown only when the list has no entries.
        NoCategoriesText.Visibility = categories.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddCategory(object sender, RoutedEventArgs e)
    {
        var name = NewCategoryBox.Text.Trim();
        if (name.Length == 0)
        {
            Say(CategorySaidBox, CategorySaidText, "Type a name first.", ok: false);
            return;
        }
        // Called directly, without the case-blind de-duplication that Create applies to lists.
        new ProductRepository(App.Db).CreateCategory(name);
        NewCategoryBox.Clear();
        LoadCategories();
        Say(CategorySaidBox, CategorySaidText, $"Added {name}.", ok: true);
    }

    private void ShowPasteBox(object sender, RoutedEventArgs e)
    {
        PastePanel.Visibility = Visibility.Visible;
        PasteBox.Focus();
    }

    private void HidePasteBox(object sender, RoutedEventArgs e)
    {
        PasteBox.Clear();
        PastePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Copied out of a spreadsheet or typed one to a line.</summary>
    private void AddManyCategories(object sender, RoutedEventArgs e)
    {
        // Split on line breaks with blank lines dropped. Create then trims each name and removes
        // repeats.
        var names = PasteBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Create(names, "pasted");
        PasteBox.Clear();
        PastePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Takes the first column of a spreadsheet or CSV. A header row reading
    /// "category" or "name" is skipped, as is an empty file's leftover blank row.</summary>
    private void ImportCategories(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Pick a list of categories",
            Filter = "Spreadsheets and CSV|*.csv;*.txt;*.xlsx|All files|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Only .csv and .txt go to the CSV reader. Every other extension, including anything
            // picked under All files, is read as a spreadsheet.
            var ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            var rows = ext is ".csv" or ".txt"
                ? ProductImportService.ReadCsv(dialog.FileName)
                : ProductImportService.ReadExcel(dialog.FileName);

            var headers = new[] { "category", "categories", "name", "shelf" };
            var names = new List<string>();
            // Looks only at the first cell of each row. Rows with no cells, or with a blank first
            // cell, are skipped.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Length == 0) continue;
                var cell = row[0].Trim();
                if (cell.Length == 0) continue;
                // A header is skipped only on the first row, whatever its case. So "Name" on row 1
                // is dropped, but "Name" on row 2 is added as a category.
                if (i == 0 && headers.Contains(cell.ToLowerInvariant())) continue;
                names.Add(cell);
            }
            // The file name without its folder is shown as the source in the message.
            Create(names, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            // Catches failures from reading the file and from creating the categories alike.
            Say(CategorySaidBox, CategorySaidText, "Could not read that file. " + ex.Message, ok: false);
        }
    }

    /// <summary>Creates each named category that does not already exist, case-blind.
    /// Existing products keep whichever category they were already filed under.</summary>
    private void Create(IEnumerable<string> names, string source)
    {
        var repo = new ProductRepository(App.Db);
        // The count before is compared with the count after to learn how many names were new,
        // since nothing is read back from CreateCategory itself.
        var before = repo.ListCategories().Count;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var requested = 0;
        foreach (var raw in names)
        {
            var name = raw.Trim();
            // Names that are blank after trimming, or already seen in this batch in any case, are
            // skipped.
            if (name.Length == 0 || !seen.Add(name)) continue;
            repo.CreateCategory(name);
            requested++;
        }
        LoadCategories();
        if (requested == 0)
        {
            Say(CategorySaidBox, CategorySaidText, "Nothing to add.", ok: false);
            return;
        }
        // For example, pasting Soap, soap, Oil and Rice when Oil already exists sends 3 names. The
        // count goes from 5 to 7, so the message reads "2 added from pasted, 1 already there."
        var created = repo.ListCategories().Count - before;
        var already = requested - created;
        var message = $"{created} added from {source}";
        if (already > 0) message += $", {already} already there";
        Say(CategorySaidBox, CategorySaidText, message + ".", ok: true);
    }

    private void ArchiveCategory(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the category Id; a non-int tag is ignored.
        if (sender is not Button { Tag: int id }) return;
        new ProductRepository(App.Db).ArchiveCategory(id, archived: true);
        LoadCategories();
        Say(CategorySaidBox, CategorySaidText,
            "Archived. Products already filed under it keep it.", ok: true);
    }

    // ---------------------------------------------------------------- units

    /// <summary>Every unit quantities are recorded in, and whether this shop offers it.
    /// The built-ins are always here; ticking the boxes decides which ones an item can
    /// be counted in.</summary>
    private HashSet<string> _tickedUnits = new();
    /// <summary>
    /// Set while ShowDefaultUnit fills the default-unit menu, so DefaultUnitChanged ignores that
    /// selection.
    /// </summary>
    private bool _fillingUnits;

    private void LoadUnits()
    {
        // Every known unit gets a row, ticked when it is among the offered units. The add menu is
        // filled from UnitChoice.NotYet, and the default menu lists only the ticked units.
        var offered = UnitChoice.Offered(App.Db).Select(u => u.SyncId).ToHashSet();
        var rows = UnitChoice.Known(App.Db)
            .Select(u => new UnitRow(u, offered.Contains(u.SyncId)))
            .ToList();
        var ticked = rows.Where(r => r.Ticked).Select(r => r.Unit).ToList();

        // Remembered so a toggle that leaves the ticked set unchanged is not saved again.
        _tickedUnits = ticked.Select(u => u.SyncId).ToHashSet();

        // Setting ItemsSource builds new checkboxes bound one-way to Ticked. Any Checked events
        // they raise find the set unchanged, and UnitToggled drops them.
        UnitList.ItemsSource = rows;
        NewUnitBox.ItemsSource = UnitChoice.NotYet(App.Db);
        ShowDefaultUnit(ticked, UnitChoice.Default(App.Db));
    }

    private void AddUnit(object sender, RoutedEventArgs e)
    {
        // The editable box's text is used, whether it was typed in or picked from the list.
        var name = NewUnitBox.Text.Trim();
        if (name.Length == 0)
        {
            Say(UnitSaidBox, UnitSaidText, "Pick a unit or type a name first.", ok: false);
            return;
        }

        // The offered set and the default are read before adding, so the save below starts from
        // the state the shopkeeper saw.
        var before = UnitChoice.Offered(App.Db);
        var defaultUnit = UnitChoice.Default(App.Db);

        Models.Unit added;
        try
        {
            // Add reports a rejected name as an ArgumentException, and its message is shown.
            added = UnitChoice.Add(App.Db, name);
        }
        catch (ArgumentException ex)
        {
            Say(UnitSaidBox, UnitSaidText, ex.Message, ok: false);
            return;
        }

        // Ticking it makes it offered on items from now on.
        var ticked = before.Where(u => u.Id != added.Id).Append(added).ToList();

        // Cleared before saving. The reload in finally runs even when Save throws, and the
        // exception still propagates.
        NewUnitBox.Text = string.Empty;
        // With no default yet, the new unit becomes the one a new item starts on.
        try { UnitChoice.Save(App.Db, ticked, defaultUnit ?? added); }
        finally { LoadUnits(); }

        Say(UnitSaidBox, UnitSaidText, $"Added {added.Name}. It is now offered on a new item.", ok: true);
    }

    /// <summary>Fills the menu of units a new item can start on and selects the given one.
    /// The flag keeps the menu's own selection handler from taking this for a choice.</summary>
    private void ShowDefaultUnit(List<Models.Unit> ticked, Models.Unit? startsOn)
    {
        _fillingUnits = true;
        try
        {
            DefaultUnitBox.ItemsSource = ticked;
            // If the given unit is not among the ticked ones, nothing is selected.
            DefaultUnitBox.SelectedItem = ticked.FirstOrDefault(u => u.SyncId == startsOn?.SyncId);
        }
        finally { _fillingUnits = false; }
    }

    private void UnitToggled(object sender, RoutedEventArgs e)
    {
        if (UnitList.ItemsSource is not List<UnitRow> rows) return;
        if (sender is not CheckBox box || box.Tag is not string id) return;
        var row = rows.FirstOrDefault(r => r.SyncId == id);
        if (row == null) return;

        // The binding is one-way, so the row's tick is copied from the box by hand.
        row.Ticked = box.IsChecked == true;
        var ticked = rows.Where(r => r.Ticked).Select(r => r.Unit).ToList();

        // Events from a rebuilt list, and toggles that leave the same set ticked, end here without
        // saving.
        if (_tickedUnits.SetEquals(ticked.Select(u => u.SyncId)))
        {
            return;
        }

        if (ticked.Count == 0)
        {
            // UnitChoice defends the rule too; this puts the row straight back instead of
            // letting its box lie about what will happen on save.
            LoadUnits();
            Say(UnitSaidBox, UnitSaidText, "Keep at least one unit — every item needs one.", ok: false);
            return;
        }

        // The current default is kept if it is still ticked. Otherwise the first ticked unit in
        // list order becomes the default, so unticking kg with pcs and box still ticked moves it
        // to whichever of those is listed first.
        var startsOn = DefaultUnitBox.SelectedItem as Models.Unit;
        SaveUnits(ticked, ticked.FirstOrDefault(u => u.SyncId == startsOn?.SyncId) ?? ticked[0]);
    }

    private void DefaultUnitChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by ShowDefaultUnit, and a cleared selection.
        if (_fillingUnits || DefaultUnitBox.SelectedItem is not Models.Unit startsOn) return;
        if (UnitList.ItemsSource is not List<UnitRow> rows) return;
        // The ticked set is taken from the rows, so it already reflects any toggle saved before.
        SaveUnits(rows.Where(r => r.Ticked).Select(r => r.Unit).ToList(), startsOn);
    }

    private void SaveUnits(List<Models.Unit> ticked, Models.Unit startsOn)
    {
        try
        {
            UnitChoice.Save(App.Db, ticked, startsOn);
        }
        catch
        {
            // On failure the rows are reloaded from storage so the ticks match what is stored,
            // then the exception is rethrown.
            LoadUnits();
            throw;
        }
        // The snapshot is updated only after a successful save.
        _tickedUnits = ticked.Select(u => u.SyncId).ToHashSet();
        ShowDefaultUnit(ticked, startsOn);
        // Reads "unit" for 1 and "units" for any other count.
        Say(UnitSaidBox, UnitSaidText,
            $"Saved. {ticked.Count} unit{(ticked.Count == 1 ? "" : "s")} offered on a new item, "
            + $"starting on {startsOn.Name}.", ok: true);
    }

    /// <summary>A checkbox shows its own check; this pairs it with the Units list row to
    /// write straight through, so nothing else has to be polled to notice the change.</summary>
    private sealed class UnitRow
    {
        public UnitRow(Models.Unit unit, bool ticked)
        {
            Unit = unit;
            Ticked = ticked;
        }
        public Models.Unit Unit { get; }
        /// <summary>
        /// SyncId and Name are forwarded from the unit for the checkbox's Tag and Content bindings.
        /// </summary>
        public string SyncId => Unit.SyncId;
        public string Name => Unit.Name;
        public bool Ticked { get; set; }
    }

    // ------------------------------------------------------------ billing buttons

    /// <summary>Which of the billing shortcuts appear. All on by default, because every
    /// one of them existed before this — switching one off removes a button without
    /// removing anything that was being done from it.</summary>
    private void QuickPicksToggled(object sender, RoutedEventArgs e)
    {
        // Skipped during the first fill, so the box's initial tick is not written back. The three
        // handlers below work the same way.
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_picks_enabled_v1", QuickPicksBox.IsChecked == true);
    }

    private void QuickAddItemToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_add_item_enabled_v1", QuickAddItemBox.IsChecked == true);
    }

    private void QuickAddCustomerToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_quick_add_customer_enabled_v1", QuickAddCustomerBox.IsChecked == true);
    }

    private void SaveOptionsMenuToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        App.Db.SetFlag("desktop_save_options_menu_enabled_v1", SaveOptionsMenuBox.IsChecked == true);
    }

    // ----------------------------------------------------------------- godowns

    /// <summary>Loads the godowns.</summary>
    private void LoadGodowns()
    {
        var godowns = _godowns.ListActive();
        GodownList.ItemsSource = godowns;
        // The empty note is shown only when the list has no entries.
        NoGodownsText.Visibility = godowns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GodownToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var enabled = GodownEnabledBox.IsChecked == true;
        App.Db.SetFlag("desktop_godown_enabled_v1", enabled);
        // Unticking only stores the flag and hides the list; no godown is archived or removed.
        GodownManagePanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BatchTrackingToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Stores the flag, rewrites the note, then asks the hosting MainWindow, if there is one,
        // to RefreshAll.
        App.Db.SetFlag("batch_tracking_v1", BatchTrackingBox.IsChecked == true);
        ShowBatchNote();
        (Window.GetWindow(this) as MainWindow)?.RefreshAll();
    }

    /// <summary>
    /// Follows the box rather than the stored flag, so the note matches the tick at the moment it
    /// is drawn.
    /// </summary>
    private void ShowBatchNote() =>
        BatchSaidText.Text =
            BatchTrackingBox.IsChecked == true
                ? "On. A delivery now asks for the batch and expiry, and a sale takes the box that "
                    + "expires soonest. What is already on the shelf stays where it is."
                : "Off. Stock is counted without batches, which is what most shops want.";

    private void AddGodown(object sender, RoutedEventArgs e)
    {
        var name = NewGodownBox.Text.Trim();
        if (name.Length == 0)
        {
            Say(GodownSaidBox, GodownSaidText, "Type a name first.", ok: false);
            return;
        }
        // Created directly from the trimmed name.
        _godowns.Create(name);
        NewGodownBox.Clear();
        LoadGodowns();
        Say(GodownSaidBox, GodownSaidText, $"Added {name}.", ok: true);
    }

    private void ArchiveGodown(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the godown Id; a non-int tag is ignored.
        if (sender is not Button { Tag: int id }) return;
        _godowns.Archive(id, archived: true);
        LoadGodowns();
        Say(GodownSaidBox, GodownSaidText,
            "Archived. Purchases already put against it keep it.", ok: true);
    }

    // --------------------------------------------------------------- start again

    private void StartReset(object sender, RoutedEventArgs e)
    {
        // Clears any earlier password and error, swaps the start button for the password box and
        // focuses it.
        ResetPasswordBox.Clear();
        ResetSaidText.Visibility = Visibility.Collapsed;
        ResetBox.Visibility = Visibility.Visible;
        ResetStartButton.Visibility = Visibility.Collapsed;
        ResetPasswordBox.Focus();
    }

    private void CancelReset(object sender, RoutedEventArgs e)
    {
        ResetPasswordBox.Clear();
        ResetBox.Visibility = Visibility.Collapsed;
        ResetStartButton.Visibility = Visibility.Visible;
    }

    private void ConfirmReset(object sender, RoutedEventArgs e)
    {
        // A wrong password keeps the box open and selects what was typed, so the next attempt
        // replaces it.
        if (ResetPasswordBox.Password != ResetPassword)
        {
            ResetSaidText.Text = "That is not the reset password.";
            ResetSaidText.Visibility = Visibility.Visible;
            ResetPasswordBox.SelectAll();
            ResetPasswordBox.Focus();
            return;
        }

        // Reads "record" for 1 and "records" otherwise. The dialog's default button is No.
        var count = App.Db.RecordCount();
        var warning = MessageBox.Show(
            $"This erases {count} {(count == 1 ? "record" : "records")} — every bill, product, "
            + "customer and expense on this computer.\n\n"
            + "There is no other copy unless you made a backup.\n\n"
            + "Erase everything?",
            "Start again", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (warning != MessageBoxResult.Yes)
        {
            // Saying no closes the box just as Cancel would.
            CancelReset(sender, e);
            return;
        }

        // Signing out goes through App.Db, so it must happen before the database is disposed.
        new ActivationService(App.Db).SignOut();
        App.Db.Dispose();

        // The file might still be open if something else is holding it — antivirus and
        // Windows Search both like to. Deleting it in that state would fail, so require
        // the copy to have moved out before going any further.
        if (!BackupService.SetAside(AppDatabase.DefaultPath))
        {
            MessageBox.Show(
                "Valvidor could not clear this computer — something else is holding the file open.\n\n"
                + "Nothing has been erased. Close Valvidor, open it again, and try once more.",
                "Could not reset", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Shuts down without restarting, because the database is already disposed and this
            // process cannot carry on with it.
            Application.Current?.Shutdown();
            return;
        }

        MessageBox.Show(
            "Everything on this computer has been erased.\n\n"
            + "Valvidor will open again on the sign-in screen. Sign in and it will start setting the "
            + "shop up from scratch.\n\n"
            + "The old records are kept beside the live file, under today's date, in case this was "
            + "a mistake.",
            "Ready for a fresh start",
            MessageBoxButton.OK, MessageBoxImage.Information);

        // A fresh process first, then close this one — the other way round leaves no window
        // at all if the new one fails to start.
        var exePath = Environment.ProcessPath;
        // With no process path there is nothing to restart, but this process still shuts down.
        if (exePath != null)
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
        Application.Current?.Shutdown();
    }

    // ------------------------------------------------------------ cloud sync

    private void ShowCloud()
    {
        var connected = _cloud.IsConnected;
        var session = App.Session;
        CloudSetupPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        CloudLivePanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        if (!connected)
        {
            // The key path stays for rescue, but the normal way in is simply being signed
            // in: nobody should have to read out a shop key to open their own shop.
            CloudSetupPanel.Visibility = Visibility.Collapsed;
            CloudSignedInPanel.Visibility = Visibility.Visible;
            return;
        }

        CloudSignedInPanel.Visibility = Visibility.Collapsed;
        // Without a session the server address is shown. With one, the role and shop name are
        // shown, led by the email when it is not blank.
        CloudShopText.Text = session == null
            ? "Connected to " + _cloud.BaseUrl
            : string.IsNullOrWhiteSpace(_shopEmail)
                ? $"Connected as {session.Role} at {session.ShopName}"
                : $"Connected as {_shopEmail} · {session.Role} at {session.ShopName}";
        // Disconnect is offered only when there is no signed-in session.
        CloudDisconnectButton.Visibility = session == null ? Visibility.Visible : Visibility.Collapsed;
        // The cloud counter leaves its own mark at every exchange; last_pushed_at_v1 is the full sync's.
        var last = App.Db.GetSetting("last_pushed_at_v1") ?? App.Db.GetSetting(CloudKeys.PushedThrough);
        // A stamp with Z or an offset is already parsed to local time; one without is taken as UTC
        // by ToLocalTime. A missing or unparseable stamp reads Not synced yet.
        CloudLastText.Text = DateTime.TryParse(last, out var when)
            ? $"Last synced {when.ToLocalTime():d MMM yyyy, h:mm tt}."
            : "Not synced yet.";
        ShowBillingMode();
    }

    /// <summary>Says whether this device is taking its bill numbers from the server and,
    /// when it is, what prefix the shop is putting on them.
    ///
    /// The prefix belongs to the whole shop, not to this till, so the box is only ever
    /// filled from whatever the server is actually using and never overwritten while it
    /// has focus — otherwise a server reply would land mid-sentence on somebody editing.</summary>
    private void ShowBillingMode()
    {
        // When numbers are local, the numbers line is hidden and the prefix box is left as it was.
        var fromServer = new SaleRepository(App.Db).NumbersComeFromTheServer();

        CloudNumbersText.Visibility = fromServer ? Visibility.Visible : Visibility.Collapsed;
        if (!fromServer) return;

        var prefix = App.Db.GetSetting("server_number_prefix_v1") ?? string.Empty;
        // A stored prefix of "INV-" gives "…, printed behind INV-."; an empty prefix ends the
        // sentence at "shop."
        CloudNumbersText.Text =
            "Every bill is numbered by the server, one run for the whole shop"
            + (prefix.Length > 0 ? $", printed behind {prefix}." : ".")
            + " With no signal nothing is billed.";
        if (!CloudPrefixBox.IsKeyboardFocusWithin)
            CloudPrefixBox.Text = prefix;
    }

    /// <summary>Changes the firm's bill prefix. Goes to the server, which is the only
    /// place every counter and phone in the shop can see it from.</summary>
    private async void ChangePrefix(object sender, RoutedEventArgs e)
    {
        // Trimmed of spaces and of leading and trailing hyphens, then upper-cased, so " inv- "
        // becomes "INV".
        var wanted = CloudPrefixBox.Text.Trim().Trim('-').ToUpperInvariant();
        // Accepts two to ten ASCII letters, digits or inner hyphens, so "SHOP-A" passes while "A"
        // and "INV/1" do not.
        if (wanted.Length is < 2 or > 10 || !wanted.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
        {
            Say(CloudSaidBox, CloudSaidText,
                "A prefix is two to ten letters or digits — INV, SHA, 2026.", ok: false);
            return;
        }

        // Disabled for the round trip. The finally re-enables it on every path, including the
        // early returns.
        CloudPrefixButton.IsEnabled = false;
        try
        {
            var api = new ShopApiClient(App.Db);
            var firms = await api.GetAsync("/api/web/firms");
            if (!firms.Ok) { Say(CloudSaidBox, CloudSaidText, firms.Error!, ok: false); return; }

            // Picks the firm flagged isCurrent, or failing that the one flagged isDefault. A body
            // that is not an array gives null.
            var current = (firms.Body as JsonArray)
                              ?.OfType<JsonObject>().FirstOrDefault(
                                  f => f["isCurrent"]?.GetValue<bool>() == true)
                          ?? (firms.Body as JsonArray)
                              ?.OfType<JsonObject>().FirstOrDefault(
                                  f => f["isDefault"]?.GetValue<bool>() == true);
            if (current == null)
            {
                Say(CloudSaidBox, CloudSaidText, "Your shop's details did not come back from the server. Try again.", ok: false);
                return;
            }

            var id = current["id"]!.GetValue<string>();
            var saved = await api.PostAsync($"/api/web/firms/{id}/prefix", new { prefix = wanted });
            if (!saved.Ok) { Say(CloudSaidBox, CloudSaidText, saved.Error!, ok: false); return; }

            // The prefix in the server's reply is preferred. If the reply has none, the wanted
            // text plus a hyphen is assumed, so INV becomes INV-.
            var prefix = saved.Body?["prefix"]?.GetValue<string>() ?? wanted + "-";
            // Stored locally so that ShowBillingMode and the box show it without waiting for
            // another reply.
            App.Db.SetSetting("server_number_prefix_v1", prefix);
            CloudPrefixBox.Text = prefix;
            ShowBillingMode();
            Say(CloudSaidBox, CloudSaidText,
                $"Done. The next bill from any counter or phone in the shop starts {prefix}. "
                + "Bills already made keep their numbers.", ok: true);
        }
        finally
        {
            CloudPrefixButton.IsEnabled = true;
        }
    }

    private async void ConnectCloud(object sender, RoutedEventArgs e)
    {
        var url = CloudUrlBox.Text.Trim();
        var key = CloudKeyBox.Text.Trim();
        if (url.Length == 0 || key.Length == 0)
        {
            Say(CloudSaidBox, CloudSaidText, "Type the server address and your shop key.", ok: false);
            return;
        }

        // The address and key are probed first and stored only if the probe succeeds, so a wrong
        // key leaves the connection as it was.
        var (ok, shopName, problem) = await _cloud.ProbeAsync(url, key);
        if (!ok)
        {
            Say(CloudSaidBox, CloudSaidText, problem ?? "That did not work.", ok: false);
            return;
        }

        _cloud.Connect(url, key);
        ShowCloud();
        Say(CloudSaidBox, CloudSaidText, "Connected to " + (shopName ?? "your shop") + ". Syncing from now on.", ok: true);
        // A first sync runs straight after connecting.
        await RunSync();
    }

    private void DisconnectCloud(object sender, RoutedEventArgs e)
    {
        _cloud.Disconnect();
        // Emptied so the key does not stay on screen after disconnecting.
        CloudKeyBox.Text = string.Empty;
        ShowCloud();
        Say(CloudSaidBox, CloudSaidText, "Disconnected. Everything billed on this computer is still here.", ok: true);
    }

    private async void SyncCloud(object sender, RoutedEventArgs e) => await RunSync();

    private async Task RunSync()
    {
        // When CloudCounter.Current exists, a pull runs through it; otherwise a full sync runs
        // under App.Sync's shared lock.
        var counter = CloudCounter.Current;
        if (counter != null)
        {
            CloudSyncButton.IsEnabled = false;
            CloudSyncButton.Content = "Checking…";
            // PullNowAsync gives the number of changes received, and Offline then decides the
            // message and its colour. For example, 1 reads "1 change" and 3 reads "3 changes".
            var rows = await counter.PullNowAsync();
            CloudSyncButton.IsEnabled = true;
            CloudSyncButton.Content = "Sync now";
            ShowCloud();
            Say(CloudSaidBox, CloudSaidText, counter.Offline
                ? "Could not reach the server. What is on screen is as it was when it last answered."
                : rows != 0 ? $"Up to date. {rows} change{(rows == 1 ? "" : "s")} from the other devices."
                : "Up to date. Nothing new from the other devices.", ok: !counter.Offline);
            return;
        }

        CloudSyncButton.IsEnabled = false;
        CloudSyncButton.Content = "Syncing…";
        // ExclusiveAsync gives null when another sync holds the lock, and that case is reported as
        // a notice, not an error.
        var outcome = await App.Sync.ExclusiveAsync(c => c.SyncAsync());
        CloudSyncButton.IsEnabled = true;
        CloudSyncButton.Content = "Sync now";
        ShowCloud();
        if (outcome == null)   // a sync already holding the shared lock
        {
            Say(CloudSaidBox, CloudSaidText, "A sync is already running. It will be done in a moment.", ok: true);
            return;
        }
        // On success, the pushed and pulled counts are shown. On failure, the error is shown, or a
        // default message when there is none.
        Say(CloudSaidBox, CloudSaidText, outcome.Ok ? $"Synced. {outcome.Pushed} sent, {outcome.Pulled} received." : outcome.Error ?? "Sync failed.", ok: outcome.Ok);
    }

    private async void BackupToCloud(object sender, RoutedEventArgs e)
    {
        var (ok, error) = await App.Sync.ExclusiveAsync(c => c.UploadBackupAsync());
        // Redrawn on every outcome so the backup lines stay current.
        ShowLastBackup();
        // null means a sync held the shared lock, so nothing was uploaded at all.
        if (!ok && error == null)
        {
            Say(CloudSaidBox, CloudSaidText, "A sync is running. Try the backup again in a moment.", ok: true);
            return;
        }
        Say(CloudSaidBox, CloudSaidText,
            ok ? "A copy of the whole shop is now on our servers." : error ?? "That backup did not go up.",
            ok: ok);
    }

    // ---------------------------------------------------------- super admin

    private bool _fillingBillingAs;

    /// <summary>Which shop the counter is billing. Shown only when there is more than one
    /// shop to choose between, so a single-shop owner never sees a control they cannot use.</summary>
    private void BillingAsChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made during the fill and items that are not stores. A real choice is
        // stored through Choose, and the hosting MainWindow is asked to RefreshAll.
        if (_fillingBillingAs || BillingAsBox.SelectedItem is not Store store) return;
        new StoreRepository(App.Db).Choose(store.SyncId);
        (Window.GetWindow(this) as MainWindow)?.RefreshAll();
    }

    /// <summary>
    /// Opens as a modal window, owned by this view's window so it appears over it.
    /// </summary>
    private void OpenFirms(object sender, RoutedEventArgs e) =>
        new FirmsWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    private void OpenStaff(object sender, RoutedEventArgs e) =>
        new StaffWindow { Owner = Window.GetWindow(this) }.ShowDialog();


    /// <summary>
    /// Good and bad messages differ only in the brushes taken from the GoodSoft/Good or
    /// StampSoft/Stamp resources, and FindResource throws if a key is missing. Once a box is shown
    /// this code never hides it again; the next message replaces its text.
    /// </summary>
    private void Say(Border box, TextBlock text, string message, bool ok)
    {
        box.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        text.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        text.Text = message;
        box.Visibility = Visibility.Visible;
    }
}
