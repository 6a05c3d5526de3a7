/*
 * The program's start. Opens the edition book, asks for a sign-in when nobody is signed in, joins
 * the shop's server, then opens Setup for a shop with no name yet or else the main window. Signing
 * in (here or again from the main window) runs OpenTheShopAsync from the sign-in window itself, so
 * the next window is open before the old one closes.
 */
using System.Windows;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Services.Activation;
using IxroVio.Services.Sync;

namespace IxroVio;

public partial class App : Application
{
    /// <summary>The one cloud client and its lock, shared by manual syncs and backups.</summary>
    public static CloudSyncScheduler Sync { get; set; } = null!;

    private async void Starting(object sender, StartupEventArgs e)
    {
        Db = OpenBook();
        Session = ShopSessionStore.Read(Db);
        if (Session == null)
        {
            // The sign-in window opens the next window itself once signed in.
            var login = new SignInWindow();
            login.ShowDialog();
            if (!login.SignedIn) Shutdown();
            return;
        }
        await OpenTheShopAsync();
    }

    /// <summary>
    /// Joins the shop's server as the stored session and connection say, then opens Setup for a
    /// shop with no name yet, or else the main window. The new window becomes the main one, and
    /// closing it ends the program.
    /// </summary>
    internal static async Task OpenTheShopAsync()
    {
        // Signing in again in the same run starts from a fresh book, so one shop's rows never
        // reach another's; the session and connection come back from the machine file.
        if (CloudCounter.Current != null) Db = OpenBook();
        Session = ShopSessionStore.Read(Db);
        CloudCounter.Start(Db, new CloudClient(Db));
        var api = new ShopApiClient(Db);
        ShopSettingsSync.Wire(Db, api);
        Sync?.Dispose();
        Sync = new CloudSyncScheduler(Db);
        var heard = false;
        try
        {
            // The shop's name comes with the settings: without it every shop would look new.
            heard = await ShopSettingsSync.PullAsync(Db, api);
        }
        catch (Exception ex)
        {
            Log("Reading the shop's settings at the start", ex);
        }

        // Only a shop the server says has no name is new; one not heard from opens as it is, and
        // the main window says the line is down.
        Window next = heard && string.IsNullOrWhiteSpace(new ShopRepository(Db).Get().Name) ? new SetupWindow() : new MainWindow();
        Current.MainWindow = next;
        Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        next.Show();
    }

    /// <summary>The edition book, with the account server's address for this run.</summary>
    private static AppDatabase OpenBook()
    {
        var db = AppDatabase.OpenForEdition();
        // Points the account server elsewhere (the stand-in) for this run only; the machine file
        // keeps the product's own address.
        if (Environment.GetEnvironmentVariable("IXROVIO_ACCOUNT_URL") is { Length: > 0 } account)
            db.WriteSettingQuietly("account_url_v1", account);
        return db;
    }

    /// <summary>
    /// A save the server did not take throws NotSavedException wherever it was made; its message
    /// is the one worth showing, and the counter goes on.
    /// </summary>
    private void Unhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        if (e.Exception is not NotSavedException refused) return;
        MessageBox.Show(refused.Message, "Not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }
}
