/*
 * The shop's pricing mode, pricing_mode_v1: whether a bill line takes the product's price as it
 * is, may have it changed, or has it typed each time.
 */
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Services;

public static class PricingModes
{
    public static string Store(PricingMode mode) => mode.Name();

    /// <summary>The stored mode; nothing stored is Fixed.</summary>
    public static PricingMode Read(string? stored) => EnumText.Parse(stored, PricingMode.Fixed);

    /// <summary>What the mode means at the counter, said after it is chosen.</summary>
    public static string Summary(PricingMode mode) => mode switch
    {
        PricingMode.Changeable => "Saved. A bill line starts at the item's price, and the rate can be changed.",
        PricingMode.Typed => "Saved. The rate is typed on every bill line.",
        _ => "Saved. Every bill line takes the item's own price.",
    };
}
