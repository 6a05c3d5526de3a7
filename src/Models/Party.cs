/*
 * A customer or supplier of the shop.
 */
namespace IxroVio.Models;

/// <summary>Whether a party buys from the shop or sells to it.</summary>
public enum PartyKind { Customer, Supplier }

public sealed record Party(int Id, string SyncId, string Name, PartyKind Kind, string Phone, string Address, string? Gstin);
