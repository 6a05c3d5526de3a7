/*
 * The fixed vocabularies of the books. Each is stored as its lower camel case name through
 * EnumText ('cash', 'moneyOut', 'purchaseReturn'), the spelling the server uses too.
 */
namespace IxroVio.Models;

/// <summary>How a bill, purchase or expense was paid.</summary>
public enum PaymentMode { Cash, Bank }

/// <summary>A bill stands, or was cancelled and gave its stock back.</summary>
public enum DocStatus { Confirmed, Cancelled }

/// <summary>Whether the prices typed carry the tax already or have it added on top.</summary>
public enum TaxMode { Exclusive, Inclusive }

/// <summary>What a category groups; the shop's own stock groups are Product, money in and out are Expense.</summary>
public enum CategoryKind { Product, Expense }

/// <summary>Which way money went: an expense, or cash taken in or paid out.</summary>
public enum MoneyDirection { MoneyOut, CashIn, CashOut }

/// <summary>Why stock moved; every row of the ledger carries one.</summary>
public enum StockMoveKind { Opening, Purchase, Sale, Return, PurchaseReturn, Adjustment }

/// <summary>How a return is settled: off what is still owed, or paid out.</summary>
public enum ReturnSettlement { OffBalance, Cash, Bank }

/// <summary>A firm that bills with GST, or one that does not (kachha).</summary>
public enum StoreKind { Gst, NonGst }

/// <summary>Whether the rate on a bill line is the product's price, may be changed, or is typed each time.</summary>
public enum PricingMode { Fixed, Changeable, Typed }
