/*
 * Immutable record holding one receipt line's name, quantity, price, discount and total.
 */
namespace BellaNo.Application;

public sealed record ReceiptLine(string Name, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total);
