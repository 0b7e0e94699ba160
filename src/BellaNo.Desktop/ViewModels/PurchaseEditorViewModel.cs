/*
 * Drives the dialog that records a stock purchase, either new or editing an existing one, from a
 * supplier, invoice details and product lines. Lines come from barcode scans, search picks or an
 * existing purchase, and each line gets a callback that signals a change of the total. Validation
 * turns the lines into one request and sends it to the purchase service for a new purchase, or to
 * the admin service when an existing one is being edited. LoadForEditAsync calls LoadAsync itself,
 * so the supplier list is filled before the purchase's supplier is matched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Création d'une entrée de stock/achat : fournisseur, facture, produits scannés ou recherchés.</summary>
public sealed partial class PurchaseEditorViewModel : DialogViewModelBase
{
    private readonly PurchaseService _purchases;
    private readonly CatalogService _catalog;
    private readonly StockLookupService _lookup;
    private readonly AdminService _admin;
    /// <summary>
    /// Stays null for a new purchase and is set only by LoadForEditAsync; it decides the title and
    /// which service saves.
    /// </summary>
    private Purchase? _editing;

    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string _invoiceNumber;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private string _notes;
    [ObservableProperty] private string _scanText;
    [ObservableProperty] private string _searchText;
    [ObservableProperty] private string? _error;

    public PurchaseEditorViewModel(PurchaseService purchases, CatalogService catalog, StockLookupService lookup, AdminService admin)
    {
        _purchases = purchases; _catalog = catalog; _lookup = lookup; _admin = admin;
        _invoiceNumber = "";
        _date = DateTime.Today;
        _notes = "";
        _scanText = "";
        _searchText = "";
    }

    public override string Title => _editing == null ? "Nouvel achat" : $"Modifier l'achat {_editing.Number}";

    /// <summary>Modification d'un achat : lignes (quantité, prix) reprises de l'achat existant, enregistrées comme mise à jour.</summary>
    public async Task LoadForEditAsync(Purchase purchase)
    {
        // Suppliers must be listed first so the match below can find one; if the purchase's
        // supplier is not in the list, Supplier stays null.
        await LoadAsync();
        _editing = purchase;
        Supplier = Suppliers.FirstOrDefault(s => s.Id == purchase.SupplierId);
        InvoiceNumber = purchase.InvoiceNumber ?? "";
        Date = purchase.Date;
        Notes = purchase.Notes ?? "";
        foreach (var l in purchase.Lines)
        {
            // A product that no longer exists stops the load with a BusinessException, leaving any
            // lines already added in place.
            var p = await _catalog.GetProductAsync(l.ProductId)
                    ?? throw new BusinessException($"Produit introuvable : {l.ProductName}.");
            // Pack = 1 : la ligne reprend quantité/coût tels quels (réglages enregistrés), sans repasser par le conditionnement.
            var line = new PurchaseLineItem(p, 1m, () => OnPropertyChanged(nameof(Total)))
            {
                // Quantities keep up to three decimals and costs up to four, written with the
                // current culture: 2.5 becomes "2.5" or "2,5" and 3 becomes "3".
                QuantityText = l.Quantity.ToString("0.###"),
                CostText = l.UnitCost.ToString("0.####")
            };
            Lines.Add(line);
        }
        // Title reads a plain field, so its change has to be raised by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Total));
    }

    public override double DialogWidth => 1000;

    public ObservableCollection<Supplier> Suppliers { get; } = new();
    public ObservableCollection<PurchaseLineItem> Lines { get; } = new();
    public ObservableCollection<Product> SearchResults { get; } = new();

    /// <summary>
    /// Summed again on every read; line edits raise the change through the callback each line was
    /// given.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Total);
    public Purchase? Saved { get; private set; }

    public async Task LoadAsync()
    {
        foreach (var s in await _catalog.ListSuppliersAsync(false)) Suppliers.Add(s);
    }

    private void Add(Product p, decimal pack = 1m)
    {
        // Lines merge only on the same product with the same pack, so one product scanned under
        // two pack codes gives two lines.
        var existing = Lines.FirstOrDefault(l => l.Product.Id == p.Id && l.Pack == pack);
        if (existing is not null) existing.Increment();
        else Lines.Add(new PurchaseLineItem(p, pack, () => OnPropertyChanged(nameof(Total))));
        OnPropertyChanged(nameof(Total));
    }

    [RelayCommand]
    private Task ScanAsync() => RunAsync(async () =>
    {
        // The box is emptied before the lookup so the scanner can send the next code at once.
        var code = ScanText.Trim(); ScanText = "";
        if (code.Length == 0) return;
        (Product Product, decimal Pack)? result = await _catalog.ScanLookupAsync(code);
        var known = result?.Product;
        // Active products are added with the pack found by the lookup; inactive ones only raise a
        // warning; unknown codes lead to an offer to create the product.
        if (known is not null && known.IsActive) { Add(known, result!.Value.Pack); return; }
        if (known is not null) { Toasts.Warning($"« {known.Name} » est désactivé : réactivez-le dans Produits."); return; }
        if (!Dialogs.Confirm("Code inconnu", $"Aucun produit ne porte le code {code}.\nCréer ce produit maintenant ?", "Créer le produit", false)) return;
        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        // Initial stock is turned off here, but the check after saving still warns if the new
        // product has a quantity.
        editor.AllowInitialQuantity = false;
        await editor.LoadAsync(null, code);
        if (Dialogs.Show(editor) is true && editor.Saved is { } created)
        {
            Add(created);
            if (created.Quantity > 0) Toasts.Warning("Un stock initial a été saisi dans la fiche : ajustez la quantité de la ligne pour ne pas le compter deux fois.");
        }
    });

    /// <summary>
    /// Not awaited: each keystroke starts its own search, and the check on SearchText drops replies
    /// that are out of date.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string text)
    {
        try
        {
            var results = await _lookup.SearchForPurchaseAsync(text);
            // If the text changed while waiting, for example a reply for "ab" arriving after the
            // box holds "abc", the results are dropped.
            if (text != SearchText) return;
            SearchResults.Clear();
            foreach (var p in results) SearchResults.Add(p);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    /// <summary>
    /// Picks add with pack 1, and clearing SearchText starts a new search with empty text.
    /// </summary>
    [RelayCommand]
    private void Pick(Product p) { Add(p); SearchText = ""; }

    [RelayCommand]
    private void EnterImeis(PurchaseLineItem line)
    {
        var text = Dialogs.Prompt("IMEI des téléphones",
            $"« {line.Product.Name} » : scannez ou saisissez un IMEI par ligne.\n" +
            "Chaque appareil sera enregistré individuellement (état « Neuf », modifiable ensuite dans Téléphones).",
            "IMEI (un par ligne)", line.ImeisText, false, true);
        // Null means the prompt was cancelled, so the earlier IMEI text stays.
        if (text is not null) line.ImeisText = text;
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineItem line) { Lines.Remove(line); OnPropertyChanged(nameof(Total)); }

    [RelayCommand]
    private Task ValidateAsync() => RunAsync(async () =>
    {
        Error = null;
        if (Lines.Count == 0) { Error = "Ajoutez au moins un produit."; return; }
        // A null quantity or cost marks a line whose input could not be read; only the first such
        // line is named.
        var bad = Lines.FirstOrDefault(l => l.StockQuantity is null || l.StockUnitCost is null);
        if (bad is not null) { Error = $"Quantité, prix ou lot invalide pour « {bad.Product.Name} »."; return; }
        // Without a date, today is used. Phone lines send one unit per IMEI in the New state, and
        // other lines send no units.
        var req = new PurchaseRequest(Supplier?.Id, InvoiceNumber, Date ?? DateTime.Today, Notes,
            Lines.Select(l => new PurchaseRequestLine(l.Product.Id, l.StockQuantity!.Value, l.StockUnitCost!.Value,
                l.IsPhone ? l.Imeis.Select(i => new PhoneUnitInput { Imei1 = i, Condition = PhoneCondition.New }).ToList() : null)).ToList());
        // Business errors show in the dialog, which stays open so the user can fix the input.
        try
        {
            Saved = _editing is null
                ? await _purchases.CreateAsync(req)
                : await _admin.UpdatePurchaseAsync(_editing.Id, req);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Toasts.Success(_editing is null
            ? $"Achat {Saved.Number} enregistré, stock mis à jour."
            : $"Achat {Saved.Number} modifié, stock corrigé.");
        // Reached only after a successful save, so Saved holds the stored purchase when the dialog
        // closes with true.
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
