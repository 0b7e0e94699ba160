/*
 * View model for a dialog that creates or edits one phone unit. LoadAsync must run first: it fills
 * the model and supplier lists and, for an existing id, copies the stored unit into text-backed
 * fields, then raises change notices for the computed flags. SaveAsync parses the price and
 * battery texts, builds a PhoneUnitInput and adds or updates it through PhoneService. Errors
 * appear in Error, and the dialog closes only on success. NewModelAsync opens a product editor and
 * reselects the created model after reloading the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class PhoneEditorViewModel : DialogViewModelBase
{
    private readonly PhoneService _phones;
    private readonly CatalogService _catalog;
    private readonly UserSession _session;
    /// <summary>
    /// Null means a new unit; Title, IsNew and the choice between AddAsync and UpdateAsync all
    /// depend on it.
    /// </summary>
    private int? _id;
    /// <summary>
    /// Taken from the loaded unit's status; a sold unit makes CanEditImei false.
    /// </summary>
    private bool _sold;

    public PhoneEditorViewModel(PhoneService phones, CatalogService catalog, UserSession session)
    {
        _phones = phones;
        _catalog = catalog;
        _session = session;
    }

    public override string Title => _id is null ? "Nouvel appareil" : "Modifier l'appareil";
    public override double DialogWidth => 640;

    public ObservableCollection<Product> Models { get; } = new();
    public ObservableCollection<Supplier> Suppliers { get; } = new();

    [ObservableProperty] private Product? _model;
    [ObservableProperty] private string _imei1 = "";
    [ObservableProperty] private string _imei2 = "";
    [ObservableProperty] private string _serialNumber = "";
    /// <summary>
    /// Condition holds the strings "Used" or "New" rather than the enum, so IsUsed must be notified
    /// whenever it changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsUsed))] private string _condition = "New";
    [ObservableProperty] private string _cosmeticState = "";
    [ObservableProperty] private string _functionalState = "";
    [ObservableProperty] private string _batteryText = "";
    [ObservableProperty] private string _includedAccessories = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private DateTime? _purchaseDate = DateTime.Today;
    [ObservableProperty] private string _purchasePriceText = "";
    [ObservableProperty] private string _salePriceText = "";
    [ObservableProperty] private string? _error;

    public bool IsUsed => Condition == "Used";

    public bool IsNew => _id is null;
    /// <summary>
    /// False for an existing unit when no user is logged in, since a null Current falls back to
    /// false.
    /// </summary>
    public bool CanEditPrices => IsNew || (_session.Current?.IsOwner ?? false);
    public bool CanEditImei => !_sold;

    public int? SavedId { get; private set; }

    /// <summary>
    /// Prefills prices only for a new unit and only into blank boxes, so typed prices are kept; a
    /// model price of 120.5 gives "120.5", and 100 gives "100".
    /// </summary>
    partial void OnModelChanged(Product? value)
    {
        if (value is null || !IsNew)
            return;
        if (string.IsNullOrWhiteSpace(PurchasePriceText))
            PurchasePriceText = value.PurchasePrice.ToString("0.##");
        if (string.IsNullOrWhiteSpace(SalePriceText))
            SalePriceText = value.SalePrice.ToString("0.##");
    }

    public async Task LoadAsync(int? id)
    {
        // Set before Model is assigned below, so OnModelChanged already sees IsNew as false and
        // skips the prefill for an existing unit.
        _id = id;
        await ReloadModelsAsync();
        foreach (var s in await _catalog.ListSuppliersAsync(false))
            Suppliers.Add(s);

        if (id is not null)
        {
            var u = await _phones.GetAsync(id.Value) ?? throw new BusinessException("Téléphone introuvable.");
            _sold = u.Status == PhoneStatus.Sold;
            if (Models.All(m => m.Id != u.ProductId) && u.Product is { } own)
                Models.Add(own); // modèle absent de la liste : on le garde affiché pour ne pas le perdre du formulaire
            Model = Models.First(m => m.Id == u.ProductId);
            Imei1 = u.Imei1;
            Imei2 = u.Imei2 ?? "";
            SerialNumber = u.SerialNumber ?? "";
            Condition = u.Condition == PhoneCondition.Used ? "Used" : "New";
            CosmeticState = u.CosmeticState ?? "";
            FunctionalState = u.FunctionalState ?? "";
            BatteryText = u.BatteryHealth?.ToString() ?? "";
            IncludedAccessories = u.IncludedAccessories ?? "";
            Notes = u.Notes ?? "";
            // Becomes null when the stored supplier is not among the suppliers loaded above.
            Supplier = Suppliers.FirstOrDefault(s => s.Id == u.SupplierId);
            PurchaseDate = u.PurchaseDate;
            PurchasePriceText = u.PurchasePrice.ToString("0.##");
            SalePriceText = u.SalePrice.ToString("0.##");
        }
        // These are computed properties without setters, so the view learns of the new _id and
        // _sold values only through these explicit notices.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(CanEditPrices));
        OnPropertyChanged(nameof(CanEditImei));
    }

    private async Task ReloadModelsAsync()
    {
        // Cleared first so the reload after NewModelAsync does not list models twice.
        Models.Clear();
        foreach (var m in await _catalog.SearchProductsAsync(null, null, false, int.MaxValue, ProductKind.Phone))
            Models.Add(m);
    }

    /// <summary>Crée un nouveau modèle sans quitter la réception d'un appareil.</summary>
    [RelayCommand]
    private async Task NewModelAsync()
    {
        var vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        // Stops if loading the editor fails, the dialog is not confirmed, or nothing was saved.
        if (!await RunAsync(() => vm.LoadAsync(null, null, ProductKind.Phone)) ||
            Dialogs.Show(vm) != true || vm.Saved is not { } created)
            return;

        await RunAsync(ReloadModelsAsync);
        // Assigning Model runs OnModelChanged, which can prefill blank prices for a new unit.
        Model = Models.FirstOrDefault(m => m.Id == created.Id);
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Reset so an old message does not linger; each check returns on its first failure and
        // leaves the dialog open.
        Error = null;
        if (Model is null) { Error = "Choisissez le modèle du téléphone."; return; }

        if (!ImportService.TryParseDecimal(PurchasePriceText, out var purchase))
        { Error = "Prix d'achat invalide."; return; }
        if (!ImportService.TryParseDecimal(SalePriceText, out var sale))
        { Error = "Prix de vente invalide."; return; }

        int? battery = null;
        // Battery text is read only for a used phone and only when it is not blank; "85%" becomes
        // 85.
        if (IsUsed && !string.IsNullOrWhiteSpace(BatteryText))
        {
            if (!int.TryParse(BatteryText.Trim().TrimEnd('%'), out var b))
            { Error = "Santé de la batterie invalide (0 à 100)."; return; }
            battery = b;
        }

        var input = new PhoneUnitInput
        {
            ProductId = Model.Id,
            Imei1 = Imei1,
            Imei2 = Imei2,
            SerialNumber = SerialNumber,
            Condition = IsUsed ? PhoneCondition.Used : PhoneCondition.New,
            CosmeticState = IsUsed ? CosmeticState : null,
            FunctionalState = IsUsed ? FunctionalState : null,
            BatteryHealth = battery,
            IncludedAccessories = IncludedAccessories,
            Notes = Notes,
            SupplierId = Supplier?.Id,
            PurchaseDate = PurchaseDate,
            PurchasePrice = purchase,
            SalePrice = sale
        };
        try
        {
            // Both service calls return an entity whose Id becomes SavedId, which callers can read
            // once the dialog closes.
            SavedId = (_id is null
                ? await _phones.AddAsync(input)
                : await _phones.UpdateAsync(_id.Value, input)).Id;
        }
        catch (BusinessException ex)
        {
            // Only BusinessException messages are shown inline; other exceptions are left to
            // RunAsync.
            Error = ex.Message;
            return;
        }
        Toasts.Success(_id is null ? "Appareil enregistré." : "Appareil modifié.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
