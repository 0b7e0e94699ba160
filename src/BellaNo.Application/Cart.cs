/*
 * Holds the current sale's lines and exposes running totals for binding. Add merges repeated
 * products into one line and moves it to the top, while AddPhone always makes a separate
 * single-unit line per device. The constructor subscribes to each line added to the collection, so
 * any line property change or collection change raises change notifications for all five totals.
 * Clear resets the lines, GUID, held sale and customer, and ToRequest turns the lines into a sale
 * request in oldest-first order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>
/// Lignes du ticket en cours, exactement ce que l'écran de caisse affiche.
/// </summary>
/// <remarks>
/// Scanner un article déjà présent incrémente sa quantité plutôt que de dupliquer
/// la ligne.
/// </remarks>
public sealed class Cart : INotifyPropertyChanged
{
    // GUID figé pour toute la durée du brouillon, renouvelé à chaque nouveau ticket.
    public Guid SaleGuid { get; private set; } = Guid.NewGuid();
    public int? HeldSaleId { get; set; }
    public int? CustomerId { get; set; }

    public ObservableCollection<CartLine> Lines { get; } = new();

    public Cart()
    {
        Lines.CollectionChanged += (_, e) =>
        {
            // A moved line is both old and new, so it is unsubscribed before it is subscribed again.
            foreach (CartLine line in e.OldItems ?? Array.Empty<CartLine>())
                line.PropertyChanged -= OnLineChanged;
            foreach (CartLine line in e.NewItems ?? Array.Empty<CartLine>())
            {
                line.PropertyChanged += OnLineChanged;
            }
            RaiseTotals();
        };
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => RaiseTotals();

    /// <summary>
    /// Totals are recomputed from the lines on every read and are never stored; RaiseTotals only
    /// tells bindings to read them again.
    /// </summary>
    public decimal Subtotal => Lines.Sum(l => l.Gross);
    public decimal DiscountTotal => Lines.Sum(l => l.Discount);
    /// <summary>
    /// For example, a subtotal of 20 with 3 of discounts gives a total of 17.
    /// </summary>
    public decimal Total => Subtotal - DiscountTotal;
    /// <summary>
    /// Decimal, because units that allow decimals can hold fractional quantities such as 0.75.
    /// </summary>
    public decimal ItemCount => Lines.Sum(l => l.Quantity);
    public bool IsEmpty => Lines.Count == 0;

    /// <summary>Ajoute ou incrémente un article (scan code-barres ou clic).</summary>
    public CartLine Add(Product product, decimal quantity = 1m, string? barcode = null)
    {
        if (quantity <= 0)
        {
            throw new BusinessException("Quantité invalide.");
        }

        // Phones are rejected here so they never merge by product id; they must go through
        // AddPhone.
        if (product.Kind == ProductKind.Phone)
        {
            throw new BusinessException(
                $"« {product.Name} » est un téléphone : scannez ou saisissez l'IMEI de l'appareil vendu.");
        }

        // Matching is by product id only, so scanning a different barcode of the same product
        // still increments the first line and keeps that line's original barcode.
        CartLine? existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing is not null)
        {
            existing.Quantity += quantity;
            int index = Lines.IndexOf(existing);
            if (index > 0)
            {
                // The re-scanned line goes to the top so the newest activity is always at index 0,
                // the same as for new lines.
                Lines.Move(index, 0);
            }
            return existing;
        }

        var line = new CartLine
        {
            ProductId = product.Id,
            Name = product.Name,
            Barcode = barcode,
            UnitPrice = product.SalePrice,
            Quantity = quantity,
            UnitSymbol = product.Unit?.Symbol ?? "",
            AllowsDecimal = product.Unit?.AllowsDecimal ?? false,
        };
        Lines.Insert(0, line);
        return line;
    }

    /// <summary>
    /// Ajoute un <b>téléphone</b> par son IMEI. Un appareil = une ligne toujours
    /// distincte : l'IMEI est son identité, pas une quantité qui s'incrémente.
    /// </summary>
    public CartLine AddPhone(PhoneUnit unit)
    {
        Product product = unit.Product
            ?? throw new BusinessException("Modèle de téléphone introuvable.");

        // Any status other than InStock or Sold is reported as reserved.
        if (unit.Status != PhoneStatus.InStock)
        {
            throw new BusinessException(
                unit.Status == PhoneStatus.Sold
                    ? $"L'appareil {unit.InternalCode} est déjà vendu."
                    : $"L'appareil {unit.InternalCode} est réservé.");
        }

        // Each device may appear only once, because the IMEI identifies a single unit.
        if (Lines.Any(l => l.PhoneUnitId == unit.Id))
        {
            throw new BusinessException($"L'appareil {unit.InternalCode} est déjà sur le ticket.");
        }

        var line = new CartLine
        {
            ProductId = product.Id,
            Name = $"{product.Name} — IMEI {unit.Imei1}",
            Barcode = unit.Imei1,
            PhoneUnitId = unit.Id,
            UnitPrice = unit.SalePrice,
            Quantity = 1,
        };
        Lines.Insert(0, line);
        return line;
    }

    public void SetQuantity(CartLine line, decimal quantity)
    {
        // Zero or a negative quantity removes the line instead of failing.
        if (quantity <= 0)
        {
            Remove(line);
            return;
        }

        if (line.PhoneUnitId is not null && quantity != 1)
        {
            throw new BusinessException("Un téléphone se vend à l'unité : scannez chaque IMEI.");
        }
        // For example, 1.5 fails for a whole-unit product because Math.Floor gives 1, while 2.0
        // passes.
        if (!line.AllowsDecimal && quantity != Math.Floor(quantity))
        {
            throw new BusinessException("Cette unité n'accepte que des quantités entières.");
        }

        line.Quantity = quantity;
        // If the line's gross drops below its discount, the discount is capped at the new gross.
        // For example, a 10 discount on a 12 gross is reduced to 6 when the gross becomes 6.
        if (line.Discount > line.Gross)
        {
            line.Discount = line.Gross;
        }
    }

    public void SetDiscount(CartLine line, decimal amount)
    {
        if (amount < 0)
        {
            throw new BusinessException("La remise ne peut pas être négative.");
        }
        // The bound is checked on the unrounded amount, and only the stored value is rounded.
        if (amount > line.Gross)
        {
            throw new BusinessException("La remise dépasse le montant de la ligne.");
        }
        line.Discount = Money.Round(amount);
    }

    public void Remove(CartLine line) => Lines.Remove(line);

    /// <summary>Nouveau ticket : nouveau GUID et tout remis à zéro.</summary>
    public void Clear()
    {
        Lines.Clear();
        // A fresh GUID keeps the next sale distinct from the previous draft.
        SaleGuid = Guid.NewGuid();
        HeldSaleId = null;
        CustomerId = null;
        RaiseTotals();
    }

    public SaleRequest ToRequest(int paymentMethodId, decimal amountReceived) => new(
        SaleGuid,
        Lines.Reverse().Select(l => new SaleRequestLine(l.ProductId, l.Quantity, l.Discount, l.Barcode, l.PhoneUnitId)).ToList(),
        paymentMethodId,
        amountReceived,
        CustomerId,
        HeldSaleId);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void RaiseTotals()
    {
        foreach (string property in new[] { nameof(Subtotal), nameof(DiscountTotal), nameof(Total), nameof(ItemCount), nameof(IsEmpty) })
        {
            PropertyChanged?.Invoke(this, new(property));
        }
    }
}
