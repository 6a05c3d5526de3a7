/*
 * The tax settings as the screens read them: the mode's stored name and the list of GST rates an
 * item may carry.
 */
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Services;

public static class TaxModeExtensions
{
    /// <summary>The stored tax_mode_v1: "inclusive" reads as Inclusive, anything else as Exclusive.</summary>
    public static TaxMode FromName(string? name) => EnumText.Parse(name, TaxMode.Exclusive);

    public static string ToName(this TaxMode mode) => mode.Name();
}

public static class Gst
{
    /// <summary>India's GST slabs, offered until the shop sets its own list.</summary>
    private static readonly double[] Slabs = { 0, 5, 12, 18, 28 };

    /// <summary>The stored rate list ("5,12,18"), or the standard slabs when none is stored or none reads.</summary>
    public static IEnumerable<double> ParseRateOptions(string? stored)
    {
        var rates = (stored ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => double.TryParse(s.TrimEnd('%'), out var v) ? v : (double?)null)
            .Where(v => v is >= 0 and <= 100)
            .Select(v => v!.Value)
            .Distinct()
            .ToList();
        return rates.Count > 0 ? rates : Slabs;
    }
}
