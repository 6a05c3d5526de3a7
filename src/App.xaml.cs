/*
 * The program's start. Opens the edition book, asks for a sign-in when nobody is signed in, joins
 * the shop's server, then opens Setup for a shop with no name yet or else the main window.
 */
using System.Windows;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio;

public partial class App : Application
{
    /// <summary>The one cloud client and its lock, shared by manual syncs and backups.</summary>
    public static CloudSyncScheduler Sync { get; set; } = null!;

    private void Starting(object sender, StartupEventArgs e)
    {
        Db = AppDatabase.OpenForEdition();
    }
}
