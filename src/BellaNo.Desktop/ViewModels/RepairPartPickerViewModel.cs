/*
 * Lets the user pick a catalogue article and a quantity as a replaced part on a repair. LoadAsync
 * fetches the products once, drops services, and keeps the rest with parts first and then by name.
 * Each change of the search text refilters that cached list into Items and preselects the first
 * match. Save sets Picked and Quantity and closes with true only when both checks pass, while
 * Cancel closes with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Choix d'un article du catalogue comme pièce changée sur une réparation.</summary>
public sealed partial class RepairPartPickerViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    /// <summary>
    /// Cached result of LoadAsync; it stays empty until LoadAsync runs, so any filtering before
    /// then shows nothing.
    /// </summary>
    private List<Product> _all = [];

    public RepairPartPickerViewModel(CatalogService catalog)
    {
        _catalog = catalog;
        Quantity = 1;
    }

    public override string Title => "Ajouter une pièce";

    public override double DialogWidth => 620;

    public ObservableCollection<Product> Items { get; } = [];

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private Product? _selected;
    [ObservableProperty] private string _quantityText = "1";
    [ObservableProperty] private string? _error;

    /// <summary>L'article choisi et la quantité, lus par l'appelant après validation.</summary>
    public Product Picked { get; private set; } = null!;
    public decimal Quantity { get; private set; }

    public async Task LoadAsync()
    {
        // Les services : jamais en pièce changée sur une réparation ; les pièces détachées d'abord
        var all = await _catalog.SearchProductsAsync(null, null, false, int.MaxValue);
        // Parts get the sort key 0 and every other kind gets 1, so parts come first, then each
        // group is sorted by name.
        _all = all.Where(p => p.Kind != ProductKind.Service).OrderBy(p => p.Kind == ProductKind.Part ? 0 : 1).ThenBy(p => p.Name).ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();

    private void Filter()
    {
        var t = SearchText.Trim();
        Items.Clear();
        // An empty trimmed search keeps everything; otherwise names and compatible models match on
        // case-insensitive substrings, while a barcode must equal the text exactly.
        foreach (var p in _all.Where(p => t.Length == 0
            || p.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase)
            || (p.CompatibleModels?.Contains(t, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || p.Barcodes.Any(b => b.Code == t)))
        {
            Items.Add(p);
        }
        // Resets the selection to the first match, or to null when nothing matches, which makes
        // Save refuse.
        Selected = Items.FirstOrDefault();
    }

    [RelayCommand]
    private void Save()
    {
        Error = null;
        if (Selected is null) { Error = "Choisissez une pièce."; return; }
        // Unparsable text, zero or a negative value is rejected; fractional quantities such as 0.5
        // pass.
        if (!ImportService.TryParseDecimal(QuantityText, out var q) || q <= 0) { Error = "Quantité invalide."; return; }
        Picked = Selected;
        Quantity = q;
        Close(true);
    }

    [RelayCommand] private void Cancel() => Close(false);
}
