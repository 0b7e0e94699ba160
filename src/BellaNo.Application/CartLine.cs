/*
 * A cart line whose quantity and discount change while the user edits. Setting either one raises
 * change notifications for itself and for the totals derived from it, so bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>Ligne du panier en cours de saisie (remise modifiable en direct).</summary>
public sealed class CartLine : INotifyPropertyChanged
{
    private decimal _quantity;
    private decimal _discount;

    public required int ProductId { get; init; }

    public required string Name { get; init; }

    public string? Barcode { get; init; }

    public int? PhoneUnitId { get; init; }

    public required decimal UnitPrice { get; init; }

    public bool AllowsDecimal { get; init; }

    public string UnitSymbol { get; init; } = "";

    public decimal Quantity
    {
        get => _quantity;
        // Changed() reports "Quantity" through CallerMemberName. Gross and LineTotal are also
        // raised because both depend on it.
        set { _quantity = value; Changed(); Changed(nameof(Gross)); Changed(nameof(LineTotal)); }
    }

    public decimal Discount
    {
        get => _discount;
        // The discount affects LineTotal only, not Gross.
        set { _discount = value; Changed(); Changed(nameof(LineTotal)); }
    }

    /// <summary>
    /// Recomputed on each read from the current quantity and price.
    /// </summary>
    public decimal Gross => Money.Round(Quantity * UnitPrice);

    /// <summary>
    /// The discount is subtracted after rounding. For example, 1.5 × 2.00 gives 3.00, and a 0.50
    /// discount leaves 2.50.
    /// </summary>
    public decimal LineTotal => Gross - Discount;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
