/*
 * Reads and writes the ticked units as a comma-separated list of sync ids held in one setting, and
 * filters the repository's unit list against it. Stored parses that setting for Known, Offered and
 * Default. Save writes it with the starting unit first, and Default depends on that order. The
 * ready-made list is matched by name, ignoring case, while ticked units are matched by sync id.
 */
using IxroVio.Models;

namespace IxroVio.Data;

/// <summary>
/// The measures a counter may trade in.
///
/// Thirteen sit ready to be ticked. A shop that trades in anything else adds
/// its own, and that one then appears.
///
///    NotYet(db)    the ready ones not yet among the live units — Settings
///                  shows these so one can be added.
///    Add(db, name) a ready one by its written-out name, with its short code,
///                  or a made-up one without a short code.
///    Known(db)     every live unit, and every archived one that is still ticked.
///    Offered(db)   the ticked ones, plus the one asked to be kept; every unit
///                  when none is ticked.
///    Default(db)   what a new product opens with.
///    Save(db,...)  the ticked set, with the measure a counter starts on first.
/// </summary>
public static class UnitChoice
{
    /// <summary>
    /// The ready-made measures, each paired with what it is written as.
    /// </summary>
    public static readonly (string Short, string Name)[] Common = {
        ("pcs",     "Piece"),
        ("dzn",     "Dozen"),
        ("kg",      "Kilogram"),
        ("g",       "Gram"),
        ("quintal", "Quintal"),
        ("ltr",     "Litre"),
        ("ml",      "Millilitre"),
        ("mtr",     "Metre"),
        ("cm",      "Centimetre"),
        ("ft",      "Foot"),
        ("box",     "Box"),
        ("pkt",     "Packet"),
        ("pair",    "Pair"),
    };

    /// <summary>
    /// The setting that holds the ticked units' sync ids:
    ///
    ///    empty        every unit is offered
    ///    "x,y,z"      just those, the first being the one a counter starts on
    /// </summary>
    private const string SettingKey = "enabled_units_v1";

    /// <summary>
    /// The ready measures that are not yet among the live units. For Settings,
    /// which shows exactly these so one can be added.
    /// </summary>
    public static List<string> NotYet(AppDatabase db)
    {
        // Only live units count as present, so an archived Kilogram is offered again. Case is
        // ignored, so a live "kilogram" hides "Kilogram".
        var have = new ProductRepository(db).ListUnits()
            .Where(u => !u.IsArchived)
            .Select(u => u.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The order of Common is kept, and once all thirteen are live the list is empty.
        return Common.Select(c => c.Name).Where(n => !have.Contains(n)).ToList();
    }

    /// <summary>
    /// Adds one of the written-out measures, with its short code — or, if the name
    /// is not one of them, a made-up one without a short code.
    /// </summary>
    public static Unit Add(AppDatabase db, string name)
    {
        // With no match, FirstOrDefault yields the default tuple, whose Name and Short are both
        // null. The name is then stored as typed, untrimmed, with no short code. A match stores
        // the list's own spelling, so "  litre" becomes "Litre" with "ltr".
        var ready = Common.FirstOrDefault(
            c => string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        var repository = new ProductRepository(db);
        var id = repository.CreateUnit(ready.Name ?? name, ready.Short);

        // The list is read again to return the stored row, and Single throws unless the new id
        // appears exactly once.
        return repository.ListUnits().Single(u => u.Id == id);
    }

    /// <summary>
    /// Every live unit, and every archived one that is still ticked — so a product
    /// already priced in a measure still shows it.
    /// </summary>
    public static List<Unit> Known(AppDatabase db)
    {
        var all = new ProductRepository(db).ListUnits();
        var ticked = Stored(db);
        // An archived unit survives only if its sync id is in the stored list. A live unit is kept
        // whether ticked or not.
        return all.Where(u => !u.IsArchived || ticked.Contains(u.SyncId)).ToList();
    }

    public static List<Unit> Offered(AppDatabase db, int? alsoKeep = null)
    {
        var all = new ProductRepository(db).ListUnits();
        var ticked = Stored(db);
        // If no stored id matches any unit, because nothing is ticked or every ticked unit is
        // gone, the full list is returned, archived units included.
        if (!all.Any(u => ticked.Contains(u.SyncId)))
        {
            return all;
        }

        // alsoKeep is compared by Id, not sync id, and null matches nothing. With "a,b" stored and
        // alsoKeep 7, the result is units a and b plus the unit whose Id is 7.
        return all.Where(u => ticked.Contains(u.SyncId) || u.Id == alsoKeep).ToList();
    }

    public static Unit Default(AppDatabase db)
    {
        var offered = Offered(db);
        // The first stored id is the starting unit. If that unit is not offered, the first offered
        // unit is used instead.
        var first = Stored(db).FirstOrDefault();
        return offered.FirstOrDefault(u => u.SyncId == first) ?? offered.FirstOrDefault()!;
    }

    public static void Save(AppDatabase db, IEnumerable<Unit> ticked, Unit startsOn)
    {
        // startsOn is removed and then put in front, so it appears once and first even when it was
        // not ticked. Ticked a,b,c with startsOn b stores "b,a,c". An empty ticked set stores
        // startsOn alone.
        var keep = ticked.Select(u => u.SyncId).Where(id => id != startsOn.SyncId);
        db.SetSetting(SettingKey, string.Join(",", keep.Prepend(startsOn.SyncId)));
    }

    /// <summary>
    /// A missing setting reads as empty. Blank pieces are dropped and spaces trimmed, so " a,,b "
    /// gives a and b.
    /// </summary>
    private static List<string> Stored(AppDatabase db) =>
        (db.GetSetting(SettingKey) ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();
}
