/*
 * The part of App the books and the cloud code call: the open book, who is signed in, whether a
 * new bill may be made, what a login may open, and the log. It needs no WPF, so the tests compile
 * it too; the start and the window side are in App.xaml.cs.
 */
using System.IO;
using IxroVio.Data;
using IxroVio.Services.Activation;

namespace IxroVio;

public partial class App
{
    /// <summary>The shop's book for this run of the program.</summary>
    public static AppDatabase Db { get; set; } = null!;

    /// <summary>Who is signed in; null when nobody is.</summary>
    public static StoredSession? Session { get; set; }

    /// <summary>Whether the plan allows a new bill; set from the plan check.</summary>
    public static bool CanBill { get; set; }

    /// <summary>
    /// Whether this login may do something (bill.create, reports.view, …). With nobody signed in
    /// there is nobody to restrict; the owner may do everything; staff only what the owner gave them.
    /// </summary>
    public static bool Can(string permission) =>
        Session is not { } session || session.IsOwner || session.Permissions.Contains(permission);

    /// <summary>
    /// Counter mode: staff mode is on and nobody is signed in, so only the counter-side screens
    /// open and the takings and costs stay hidden.
    /// </summary>
    public static bool CounterMode => Session == null && Db.GetFlag("staff_mode_on_v1");

    private static readonly object LogLock = new();

    /// <summary>Adds a line to the log file in the edition's settings folder, with the error if there is one.</summary>
    public static void Log(string what, Exception? error = null)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(MachineFile.Folder);
                File.AppendAllText(Path.Combine(MachineFile.Folder, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {what}{(error is null ? "" : "  " + error)}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // A log that cannot be written must never stop the counter.
        }
    }
}
