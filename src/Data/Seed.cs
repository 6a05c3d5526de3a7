/*
 * What a new shop needs before its first bill: the measures most counters sell in. Runs inside the
 * caller's write, so the basics land on the server together or not at all.
 */
namespace IxroVio.Data;

public static class Seed
{
    /// <summary>The ready measures a new shop starts with; the rest can be ticked in Settings.</summary>
    private static readonly string[] BasicUnits = { "Piece", "Kilogram", "Gram", "Litre", "Dozen", "Box", "Packet" };

    /// <summary>Adds the basic units a shop without any needs. Safe to run again: a unit already there is kept.</summary>
    public static void EnsureBasics(AppDatabase db)
    {
        foreach (var name in BasicUnits)
            UnitChoice.Add(db, name);
    }
}
