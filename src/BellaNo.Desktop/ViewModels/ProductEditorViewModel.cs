/*
 * Backs a modal dialog that creates or edits a product. LoadAsync fills the lookup lists
 * (categories, units, suppliers and spare-part qualities) from the catalog and settings services.
 * It then either starts a blank product, optionally with a scanned barcode, or copies an existing
 * product into text and selection properties. Prices and quantities stay as strings while the user
 * types and are parsed only in SaveAsync through TryNum. Barcodes are kept as single-unit codes or
 * as pack codes with a quantity. SaveAsync builds a ProductInput, calls update or create depending
 * on whether an id was loaded, stores the result in Saved and closes the dialog with true.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Création / édition d'un produit (dialogue modal avec champs condensés et prix).</summary>
public sealed partial class ProductEditorViewModel : DialogViewModelBase
{
    private readonly CatalogService _catalog;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    private readonly AppPaths _paths;
    /// <summary>
    /// Null while creating. LoadAsync sets it, and it decides Title, IsNew, ShowInitialQuantity and
    /// CanEditPrices, and whether SaveAsync updates or creates.
    /// </summary>
    private int? _id;
    /// <summary>
    /// Holds every category, active or not, both top-level and children. Categories and
    /// SubCategories are filtered from it.
    /// </summary>
    private List<Category> _allCategories = new();

    public ProductEditorViewModel(CatalogService catalog, SettingsService settings, UserSession session, AppPaths paths)
    {
        _catalog = catalog;
        _settings = settings;
        _session = session;
        _paths = paths;
    }

    /// <summary>
    /// _id is not observable, so LoadAsync raises the change notification for Title by hand.
    /// </summary>
    public override string Title => _id is null ? "Nouveau produit" : "Modifier le produit";
    public override double DialogWidth => 780;

    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Category> SubCategories { get; } = new();
    public ObservableCollection<Unit> Units { get; } = new();
    public ObservableCollection<Supplier> Suppliers { get; } = new();
    public ObservableCollection<string> Barcodes { get; } = new();

    public static IReadOnlyList<KeyValuePair<ProductKind, string>> KindOptions { get; } = new KeyValuePair<ProductKind, string>[]
    {
        new(ProductKind.Accessory, "Accessoire"),
        new(ProductKind.Part, "Pièce détachée"),
        new(ProductKind.Phone, "Modèle de téléphone")
    };

    public ObservableCollection<string> Qualities { get; } = new();
    public bool IsSparePart => Kind == ProductKind.Part;
    public bool IsPhone => Kind == ProductKind.Phone;
    /// <summary>
    /// Setting this raises no notification. ShowInitialQuantity is only announced again when Kind
    /// actually changes value.
    /// </summary>
    public bool AllowInitialQuantity { get; set; } = true;

    // --- Champs liés ---
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _description = "";
    /// <summary>
    /// Price and stock fields are text. A blank field counts as zero when TryNum parses it at save
    /// time.
    /// </summary>
    [ObservableProperty] private string _purchasePriceText = "0";
    [ObservableProperty] private string _salePriceText = "0";
    [ObservableProperty] private string _initialQuantityText = "0";
    [ObservableProperty] private string _minStockText = "0";
    [ObservableProperty] private Category? _category;
    [ObservableProperty] private Category? _subCategory;
    [ObservableProperty] private Unit? _unit;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private string? _photoPath;
    [ObservableProperty] private DateTime? _expiryDate;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _newBarcode = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _expiryEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSparePart), nameof(IsPhone), nameof(ShowInitialQuantity))]
    private ProductKind _kind = ProductKind.Accessory;
    [ObservableProperty] private string _color = "";
    [ObservableProperty] private string _compatibleModels = "";
    [ObservableProperty] private string? _quality;

    public bool IsNew => _id is null;
    /// <summary>
    /// Initial stock is offered only when creating, when the caller allows it, and never for phone
    /// models. Otherwise SaveAsync sends 0 whatever was typed.
    /// </summary>
    public bool ShowInitialQuantity => IsNew && AllowInitialQuantity && Kind != ProductKind.Phone;
    /// <summary>
    /// When editing, only a current user with IsOwner may change prices. A null session user counts
    /// as not the owner.
    /// </summary>
    public bool CanEditPrices => IsNew || (_session.Current?.IsOwner ?? false);

    public Product? Saved { get; private set; }

    public async Task LoadAsync(int? productId, string? barcode = null, ProductKind kind = ProductKind.Accessory)
    {
        _id = productId;
        // The caller's kind applies to a new product. For an existing one it is overwritten by
        // product.Kind below.
        Kind = kind;
        var settings = await _settings.GetAsync();
        ExpiryEnabled = settings.ExpiryEnabled;
        foreach (var q in settings.SparePartQualities) Qualities.Add(q);
        _allCategories = await _catalog.ListCategoriesAsync(true);
        foreach (var u in await _catalog.ListUnitsAsync()) Units.Add(u);
        foreach (var s in await _catalog.ListSuppliersAsync(false)) Suppliers.Add(s);

        var product = productId is { } id ? await _catalog.GetProductAsync(id) : null;

        // Only top-level categories are listed. An inactive one is kept only when it is the edited
        // product's own, so that product does not lose its category. When creating, product is
        // null and only active ones appear.
        foreach (var c in _allCategories.Where(c => c.ParentId is null && (c.IsActive || c.Id == product?.CategoryId)))
            Categories.Add(c);

        if (product is null)
        {
            // The scanned code is trimmed and stored as a single-unit barcode.
            if (!string.IsNullOrWhiteSpace(barcode)) Barcodes.Add(barcode.Trim());
            // A new product defaults to the first unit, or null if there are no units.
            Unit = Units.FirstOrDefault();
        }
        else
        {
            Name = product.Name;
            Kind = product.Kind;
            Color = product.Color ?? "";
            CompatibleModels = product.CompatibleModels ?? "";
            // A quality missing from the settings list is added, so the product's current value
            // can still be shown and selected.
            if (product.Quality is { } pq && !Qualities.Contains(pq)) Qualities.Add(pq);
            Quality = product.Quality;
            Reference = product.Reference ?? "";
            Brand = product.Brand ?? "";
            Description = product.Description ?? "";
            // "0.##" shows at most two decimals and no trailing zeros. For example, 1250.50 is
            // shown as "1250.5" and 1250 as "1250". Minimum stock keeps three decimals.
            PurchasePriceText = product.PurchasePrice.ToString("0.##");
            SalePriceText = product.SalePrice.ToString("0.##");
            MinStockText = product.MinStock.ToString("0.###");
            Category = Categories.FirstOrDefault(c => c.Id == product.CategoryId);
            // The category has to be set before this lookup, because setting it runs
            // OnCategoryChanged, which fills SubCategories. Otherwise the list would still be
            // empty and the sub-category would come out null. A deactivated sub-category is added
            // back when it is the product's own, as its category is above.
            if (_allCategories.FirstOrDefault(c => c.Id == product.SubCategoryId && !c.IsActive && c.ParentId == Category?.Id) is { } own)
                SubCategories.Add(own);
            SubCategory = SubCategories.FirstOrDefault(c => c.Id == product.SubCategoryId);
            Unit = Units.FirstOrDefault(u => u.Id == product.UnitId);
            Supplier = Suppliers.FirstOrDefault(s => s.Id == product.SupplierId);
            PhotoPath = product.PhotoPath;
            ExpiryDate = product.ExpiryDate;
            IsActive = product.IsActive;
            foreach (var b in product.Barcodes)
            {
                // A pack quantity of 1 means a plain barcode. Any other quantity becomes a Packs
                // entry.
                if (b.PackQuantity == 1) Barcodes.Add(b.Code);
                else Packs.Add(new PackBarcode(b.Code, b.PackQuantity));
            }
        }

        // These three depend on _id, which raises no notification of its own.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(CanEditPrices));
    }

    /// <summary>
    /// PackPriceInfo is computed from both price texts, so each edit refreshes it.
    /// </summary>
    partial void OnPurchasePriceTextChanged(string value) => OnPropertyChanged(nameof(PackPriceInfo));

    partial void OnSalePriceTextChanged(string value) => OnPropertyChanged(nameof(PackPriceInfo));

    partial void OnCategoryChanged(Category? value)
    {
        // The child list is rebuilt on every category change and holds only active children.
        // LoadAsync adds back a product's own inactive sub-category afterwards.
        SubCategories.Clear();
        if (value is null) return;
        foreach (var s in _allCategories.Where(c => c.ParentId == value.Id && c.IsActive)) SubCategories.Add(s);
    }

    [RelayCommand]
    private async Task GenerateBarcodeAsync()
    {
        // Clears any earlier message. The generated code is added without a duplicate check.
        Error = null;
        try { Barcodes.Add(await _catalog.GenerateInternalBarcodeAsync()); }
        catch (BusinessException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void AddBarcode()
    {
        // Blank input is ignored. A duplicate is dropped silently, but the input box is still
        // cleared.
        var code = NewBarcode.Trim();
        if (code.Length == 0) return;
        if (!Barcodes.Contains(code)) Barcodes.Add(code);
        NewBarcode = "";
    }

    [RelayCommand]
    private void RemoveBarcode(string? code)
    {
        if (code is not null) Barcodes.Remove(code);
    }

    /// <summary>Conditionnements (boîte → code, pièces amalgamées ×N).</summary>
    public ObservableCollection<PackBarcode> Packs { get; } = new();
    [ObservableProperty] private string _newPackCode = "";
    [ObservableProperty] private string _newPackQuantityText = "10";

    [RelayCommand]
    private void AddPack()
    {
        var code = NewPackCode.Trim();
        if (code.Length == 0) return;
        // The quantity must parse and be above 1. "1" is rejected and "10" is accepted, and a
        // fractional value such as 2.5 also passes.
        if (!ImportService.TryParseDecimal(NewPackQuantityText, out var qty) || qty <= 1)
        { Error = "Le conditionnement doit contenir au moins 2 unités (ex. boîte de 10 vitres)."; return; }
        // The code is moved out of the single-unit list. Entering a code already in Packs replaces
        // that entry with the new quantity.
        Barcodes.Remove(code);
        var existing = Packs.FirstOrDefault(p => p.Code == code);
        if (existing is not null) Packs.Remove(existing);
        Packs.Add(new PackBarcode(code, qty));
        OnPropertyChanged(nameof(PackPriceInfo));
        NewPackCode = "";
        Error = null;
    }

    [RelayCommand]
    private void RemovePack(PackBarcode? pack)
    {
        if (pack is not null) Packs.Remove(pack);
        // Raised even when pack is null, which does no harm because the value is only recomputed.
        OnPropertyChanged(nameof(PackPriceInfo));
    }

    public string PackPriceInfo
    {
        get
        {
            // Only the first pack feeds the summary. For example, with purchase "150", sale "200"
            // and a pack of 10, it shows achat 1500 and vente 2000.
            var first = Packs.FirstOrDefault();
            if (first is null) return "";
            ImportService.TryParseDecimal(PurchasePriceText, out var buy);
            ImportService.TryParseDecimal(SalePriceText, out var sell);
            return $"Lot ×{first.Quantity:0.###} : achat {Money.Format(buy * first.Quantity, "DA")} · vente {Money.Format(sell * first.Quantity, "DA")}";
        }
    }

    [RelayCommand]
    private void SetPricesPerPack()
    {
        // Asks for whole-pack prices and divides them by the first pack's quantity. For example,
        // 1000 DA for a box of 10 gives 100 per unit, rounded by Money.Round.
        var first = Packs.FirstOrDefault();
        if (first is null) { Error = "Ajoutez d'abord un conditionnement (ex. boîte ×10)."; return; }
        var buy = Dialogs.PromptNumber("Prix d'achat du lot", $"Prix d'achat d'un lot de {first.Quantity:0.###} unités.", "Prix d'achat du lot (DA)");
        // Cancelling either prompt leaves both prices unchanged, because nothing is assigned until
        // both values are known.
        if (buy is null) return;
        var sell = Dialogs.PromptNumber("Prix de vente du lot", $"Prix de vente d'un lot de {first.Quantity:0.###} unités.", "Prix de vente du lot (DA)");
        if (sell is null) return;
        PurchasePriceText = Money.Round(buy.Value / first.Quantity).ToString("0.##");
        SalePriceText = Money.Round(sell.Value / first.Quantity).ToString("0.##");
    }

    [RelayCommand]
    private void BrowsePhoto()
    {
        var path = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", "Photo du produit");
        if (path is null) return;
        // The image is copied into the images folder under a new GUID name that keeps the
        // extension, so the product points at its own copy. The "N" format gives 32 hex digits
        // without hyphens.
        var dest = Path.Combine(_paths.ImagesDir, $"{Guid.NewGuid():N}{Path.GetExtension(path)}");
        File.Copy(path, dest);
        PhotoPath = dest;
    }

    [RelayCommand]
    private void ClearPhoto() => PhotoPath = null;

    [RelayCommand]
    private async Task AddUnitAsync()
    {
        var name = Dialogs.Prompt("Nouvelle unité", "Unité personnalisée (ex. Sachet, Douzaine).", "Nom de l'unité");
        if (name is null) return;
        await RunAsync(async () =>
        {
            // The typed text is passed as both name arguments. The new unit is appended and
            // selected at once.
            var u = await _catalog.AddUnitAsync(name, name, false);
            Units.Add(u);
            Unit = u;
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        await RunAsync(async () =>
        {
            Error = null;
            // Codes still sitting in the input boxes are committed so they are saved. AddBarcode
            // never sets Error, but AddPack can, so the save stops when it fails.
            if (!string.IsNullOrWhiteSpace(NewBarcode)) AddBarcode();
            if (!string.IsNullOrWhiteSpace(NewPackCode)) { AddPack(); if (Error is not null) return; }
            // Short-circuits at the first invalid field, leaving the message TryNum set.
            if (!TryNum(PurchasePriceText, "Prix d'achat", out var buy) ||
                !TryNum(SalePriceText, "Prix de vente", out var sell) ||
                !TryNum(MinStockText, "Stock minimum", out var minStock) ||
                !TryNum(InitialQuantityText, "Quantité initiale", out var initial)) return;

            // A sale price below the purchase price needs confirmation. Equal prices pass without
            // asking.
            if (sell < buy && !Dialogs.Confirm("Prix de vente", "Le prix de vente est inférieur au prix d'achat. Enregistrer quand même ?")) return;

            // The expiry date is sent only when the feature is enabled, and the initial quantity
            // only when ShowInitialQuantity is true.
            var input = new ProductInput
            {
                Name = Name,
                Kind = Kind,
                Color = Color,
                CompatibleModels = CompatibleModels,
                Quality = Quality,
                Reference = Reference,
                Brand = Brand,
                Description = Description,
                PurchasePrice = buy,
                SalePrice = sell,
                InitialQuantity = ShowInitialQuantity ? initial : 0,
                MinStock = minStock,
                CategoryId = Category?.Id,
                SubCategoryId = SubCategory?.Id,
                UnitId = Unit?.Id,
                SupplierId = Supplier?.Id,
                PhotoPath = PhotoPath,
                ExpiryDate = ExpiryEnabled ? ExpiryDate : null,
                IsActive = IsActive,
                Barcodes = Barcodes.ToList(),
                PackBarcodes = Packs.ToList()
            };

            try
            {
                // Saved is assigned only on success.
                Saved = _id is { } id
                    ? await _catalog.UpdateProductAsync(id, input)
                    : await _catalog.CreateProductAsync(input);
            }
            catch (BusinessException ex)
            {
                // A business rule failure shows its message and keeps the dialog open with the
                // user's input intact.
                Error = ex.Message;
                return;
            }

            Toasts.Success($"Produit « {Saved.Name} » enregistré.");
            // Passing true marks the dialog as confirmed. Cancel closes with false, leaving Saved
            // null.
            Close(true);
        });
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    /// <summary>
    /// A blank field yields 0 and counts as valid. Negative or unparseable values fail and set an
    /// error naming the field.
    /// </summary>
    private bool TryNum(string text, string field, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(text)) { value = 0; return true; }
        if (ImportService.TryParseDecimal(text, out value) && value >= 0) return true;
        Error = $"« {field} » : valeur invalide.";
        return false;
    }
}
