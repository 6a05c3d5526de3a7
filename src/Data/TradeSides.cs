/*
 * Two enums: which way a returned item goes, back from a customer or out to a supplier, and
 * whether a GST document is a sale or a purchase.
 */
namespace IxroVio.Data;

public enum ReturnDirection
{
    /// <summary>A customer brings a sale back.</summary>
    FromCustomer,
    /// <summary>Goods bought in go back to the supplier.</summary>
    ToSupplier,
}

/// <summary>
/// Which side of the trade a GST document records.
/// </summary>
public enum GstDocKind
{
    /// <summary>An invoice we made to a customer.</summary>
    Sale,
    /// <summary>An invoice a supplier made to us.</summary>
    Purchase,
}
