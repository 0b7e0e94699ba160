/*
 * Backs the supplier screen. LoadAsync fetches the supplier list once into _all, and ApplyFilter
 * copies the matching part into Items each time the search text changes. Selecting a supplier
 * loads its purchases and their total. Adding, editing and deleting go through dialogs and then
 * reload through RunAsync, keeping the edited supplier selected where possible.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

[RequiresPermission(Permission.Purchases)]
public sealed partial class SuppliersViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly StockLookupService _lookup;
    private readonly AdminService _admin;
    private readonly UserSession _session;
    /// <summary>
    /// This is the unfiltered result of the last fetch, so searching filters it in memory instead
    /// of querying again.
    /// </summary>
    private List<Supplier> _all = new();

    public SuppliersViewModel(CatalogService catalog, StockLookupService lookup,
        AdminService admin, UserSession session)
    {
        _catalog = catalog;
        _lookup = lookup;
        _admin = admin;
        _session = session;
        Items = new ObservableCollection<Supplier>();
        Purchases = new ObservableCollection<Purchase>();
    }

    public bool IsOwner => _session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (Selected is not { } s) return;
        if (!Dialogs.Confirm("Supprimer le fournisseur", $"Supprimer définitivement « {s.Name} » ?",
                "Supprimer", true)) return;
        // The reload runs only if the delete succeeded. It starts after the first RunAsync has
        // reset IsBusy, so its busy check does not skip it.
        if (await RunAsync(() => _admin.DeleteSupplierAsync(s.Id), "Fournisseur supprimé."))
            await RunAsync(() => LoadAsync());
    }

    public ObservableCollection<Supplier> Items { get; }
    public ObservableCollection<Purchase> Purchases { get; }

    /// <summary>Recherche locale (nom, téléphone) dans la liste déjà chargée.</summary>
    [ObservableProperty] private string _searchText = "";

    [ObservableProperty] private Supplier? _selected;
    [ObservableProperty] private decimal _purchasesTotal;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    private async Task LoadAsync(int? keep = null)
    {
        _all = await _catalog.ListSuppliersAsync(true);
        ApplyFilter();
        // This reselects the supplier whose id equals keep if the filter still shows it, or else
        // the first item. With an empty list Selected becomes null, which clears the purchases.
        Selected = Items.FirstOrDefault(s => s.Id == keep) ?? Items.FirstOrDefault();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var term = SearchText.Trim();
        Items.Clear();
        // An empty or whitespace-only term keeps every supplier. Name matches ignore case under
        // the current culture, while phone matches are plain substring tests and a null phone
        // never matches.
        foreach (var s in _all.Where(s => term.Length == 0
                     || s.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                     || (s.Phone?.Contains(term) ?? false)))
            Items.Add(s);
    }

    partial void OnSelectedChanged(Supplier? value) => _ = LoadPurchasesAsync(value);

    private async Task LoadPurchasesAsync(Supplier? s)
    {
        // Clearing before the await makes the previous supplier's purchases disappear as soon as
        // the selection changes, including when it changes to null.
        Purchases.Clear();
        PurchasesTotal = 0;
        if (s is null) return;
        try
        {
            var list = await _lookup.SupplierPurchasesAsync(s.Id);
            if (Selected != s) return; // sélection changée pendant le chargement
            foreach (var p in list) Purchases.Add(p);
            PurchasesTotal = list.Sum(p => p.Total);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    [RelayCommand]
    private Task AddAsync() => EditAsync(null);

    [RelayCommand]
    private async Task EditAsync(Supplier? s)
    {
        var vm = App.Services.GetRequiredService<PartyEditorViewModel>();
        vm.LoadSupplier(s);
        if (Dialogs.Show(vm) != true) return;
        // A new supplier passes null as keep, so the first listed supplier is selected after the
        // reload.
        await RunAsync(() => LoadAsync(s?.Id));
    }

    [RelayCommand]
    private Task EditSelectedAsync() => Selected is null ? Task.CompletedTask : EditAsync(Selected);
}
