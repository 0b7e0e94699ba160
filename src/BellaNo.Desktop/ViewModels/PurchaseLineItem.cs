/*
 * Holds one purchase line as editable text for quantity, cost per pack, pack size and IMEIs, and
 * parses each into a number that is null when invalid or out of range. Total, stock quantity and
 * per-unit stock cost are derived from those numbers. Editing quantity, cost or pack raises Total
 * and Conversion changes and calls the supplied callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class PurchaseLineItem(Product product, decimal pack, Action changed) : ObservableObject
{
    private readonly Action _changed = changed;
    [ObservableProperty] private string _quantityText = "1";
    /// <summary>
    /// The starting cost is the purchase price times pack: a price of 50 and a pack of 12 give
    /// "600".
    /// </summary>
    [ObservableProperty] private string? _costText = (product.PurchasePrice * pack).ToString("0.##");
    [ObservableProperty] private string? _packText = pack.ToString("0.###");
    [ObservableProperty] private string _imeisText = "";
    public Product Product { get; } = product;
    public decimal? Quantity => ImportService.TryParseDecimal(QuantityText, out var q) && q > 0 ? q : null;
    public decimal? Cost => ImportService.TryParseDecimal(CostText, out var p) && p >= 0 ? p : null;
    public decimal? Pack => ImportService.TryParseDecimal(PackText, out var p) && p >= 1 ? p : null;
    public decimal Total => Money.Round((Quantity ?? 0) * (Cost ?? 0));
    public decimal? StockQuantity => Quantity is { } q && Pack is { } p ? q * p : null;
    /// <summary>
    /// A cost of 600 over a pack of 12 gives 50.0000. Pack is at least 1, so there is no division
    /// by zero.
    /// </summary>
    public decimal? StockUnitCost => Cost is { } c && Pack is { } p ? Math.Round(c / p, 4) : null;
    public string Conversion => Pack is > 1 && StockQuantity is { } q && StockUnitCost is { } c ? $"= {q:0.###} {(Product.Unit?.Name?.ToLowerInvariant()??"unité")}(s) à {Money.Format(c, "DA")} l'unité" : "";
    public void Increment() => QuantityText = ((Quantity ?? 0) + 1).ToString("0.###");
    public bool IsPhone => Product.Kind == ProductKind.Phone;
    public bool IsNotPhone => !IsPhone;
    public IReadOnlyList<string> Imeis => ImeisText.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    partial void OnQuantityTextChanged(string value) { OnPropertyChanged(nameof(ImeiStatus)); Refresh(); }
    partial void OnCostTextChanged(string? value) => Refresh();
    partial void OnPackTextChanged(string? value) => Refresh();
    /// <summary>
    /// For phones, quantity follows the count of non-blank IMEI lines, never below 1. Setting
    /// QuantityText runs Refresh through its own handler.
    /// </summary>
    partial void OnImeisTextChanged(string value) { if (IsPhone) QuantityText = Math.Max(1, Imeis.Count).ToString(); OnPropertyChanged(nameof(ImeiStatus)); }
    public string ImeiStatus => $"IMEI : {Imeis.Count} / {(Quantity ?? 0):0}";
    private void Refresh() { OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(Conversion)); _changed(); }
}
