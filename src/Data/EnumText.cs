/*
 * The books store enum values as their lower camel case names ('cash', 'moneyOut'); this writes
 * and reads them.
 */
namespace IxroVio.Data;

public static class EnumText
{
    /// <summary>The stored name: MoneyOut becomes "moneyOut".</summary>
    public static string Name<T>(this T value) where T : struct, Enum
    {
        var text = value.ToString();
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>The value a stored name stands for, ignoring case; anything unknown gives the fallback.</summary>
    public static T Parse<T>(string? text, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(text, ignoreCase: true, out var value) && Enum.IsDefined(value) ? value : fallback;
}
