/*
 * This computer's own settings, kept in a small JSON file in the edition's settings folder. The
 * edition book lives in memory, so this file is what carries the counter's settings from one start
 * to the next.
 */
using System.IO;
using System.Text.Json;

namespace IxroVio.Data;

public static class MachineFile
{
    /// <summary>
    /// The marks that describe the books this counter last held. The books are read afresh from the
    /// server at each start, so these are not brought back; nor is the plan, which each start asks
    /// the server for.
    /// </summary>
    private static readonly HashSet<string> NotBroughtBack = new(StringComparer.Ordinal)
    {
        "last_pulled_at_v1", "cloud_pushed_through_v1", "plan_v1",
    };

    private static readonly object Lock = new();

    /// <summary>The edition's settings folder.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Edition.DataFolder);

    private static string FilePath => Path.Combine(Folder, "machine.json");

    /// <summary>Puts the remembered settings into the book, without sending them anywhere.</summary>
    public static void LoadInto(AppDatabase db)
    {
        foreach (var (key, value) in Read())
            if (!NotBroughtBack.Contains(key))
                db.WriteSettingQuietly(key, value);
    }

    /// <summary>Remembers one setting; null forgets it.</summary>
    public static void Remember(string key, string? value)
    {
        lock (Lock)
        {
            var all = Read();
            if (value is null) all.Remove(key);
            else all[key] = value;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    private static Dictionary<string, string> Read()
    {
        if (!File.Exists(FilePath)) return new Dictionary<string, string>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // A damaged file is started afresh rather than stopping the counter.
            return new Dictionary<string, string>();
        }
    }
}
