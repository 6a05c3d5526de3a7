/*
 * Holds compile-time constants that mark this build as the cloud edition: the IsCloud flag, the
 * programme's name, its settings folder and database file, and two texts about where records live
 * and what works offline. Because they are constants, their values are compiled into any code that
 * uses them.
 */
namespace IxroVio;

/// <summary>
/// Tells the two programmes apart.
///
/// Nothing here changes any behaviour by itself. It exists so that a line of code which is only true of one of them - "there are no books on this computer" - can say which one it is talking about.
/// </summary>
public static class Edition
{
    /// <summary>True for the cloud edition: the same programme, with every save going to the owner's server.</summary>
    public const bool IsCloud = true;

    /// <summary>The name the settings window and the splash use for the running programme.</summary>
    public const string Product = "Valvidor Retail OS Cloud";

    /// <summary>The folder the cloud edition keeps its settings in.</summary>
    public const string DataFolder = "LorrevanCloud";

    /// <summary>The database file name; the cloud edition keeps no books here.</summary>
    public const string DatabaseFile = "no-books-here.sqlite";

    /// <summary>
    /// Text describing where the records are kept.
    /// </summary>
    public const string WhereTheRecordsAre = "Your shop's records are kept on our server, and nowhere on this computer. Every bill is saved there as you make it; the counter reads them from the server each time it opens.";

    /// <summary>
    /// Text explaining why billing stops without a signal.
    /// </summary>
    public const string WhenTheSignalIsGone = "Without the internet this counter can be read but not billed on. The bill number comes from the server, so a bill written here with no signal would be a bill nobody else can see.";
}
