/*
 * Lists customers matching the search text and shows the selected customer's sales and repairs.
 * Each change of SearchText reruns LoadAsync, which refills Items and then sets Selected. Each
 * change of Selected starts LoadHistoryAsync, which clears and refills History, HistoryTotal and
 * Repairs. Adding, editing and deleting all end with a reload, so the selection and its history
 * follow the refreshed list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Annuaire des clients, avec leur historique d'achats.</summary>
[RequiresPermission(Permission.Clients)]
public sealed partial class CustomersViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly AdminService _admin;
    private readonly UserSession _session;
    private readonly RepairService _repairs;

    public CustomersViewModel(CatalogService catalog, AdminService admin, UserSession session, RepairService repairs)
    {
        _catalog = catalog;
        _admin = admin;
        _session = session;
        _repairs = repairs;
    }

    /// <summary>
    /// True only when a user is logged in and that user is the owner; a missing session reads as
    /// false.
    /// </summary>
    public bool IsOwner => _session.Current?.IsOwner == true;

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (Selected is not { } c) return;
        if (!Dialogs.Confirm("Supprimer le client", $"Supprimer définitivement « {c.Name} » ?", "Supprimer", danger: true))
            return;
        // The list is reloaded only when RunAsync returns true. No id is kept, so the first
        // remaining customer becomes selected.
        if (await RunAsync(() => _admin.DeleteCustomerAsync(c.Id), "Client supprimé."))
            await RunAsync(() => LoadAsync());
    }

    public ObservableCollection<Customer> Items { get; } = new();
    public ObservableCollection<Sale> History { get; } = new();
    public ObservableCollection<RepairRow> Repairs { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private Customer? _selected;
    [ObservableProperty] private decimal _historyTotal;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    /// <summary>
    /// keep is the id to reselect after the reload. When it is null or no longer in the results,
    /// the first customer is selected instead. An empty result sets Selected to null, which clears
    /// the history lists.
    /// </summary>
    private async Task LoadAsync(int? keep = null)
    {
        var query = SearchText;
        var list = await _catalog.ListCustomersAsync(query, true);
        if (query != SearchText) return;   // une nouvelle frappe a déjà relancé la recherche
        Items.Clear();
        foreach (var c in list) Items.Add(c);
        Selected = Items.FirstOrDefault(c => c.Id == keep) ?? Items.FirstOrDefault();
    }

    /// <summary>
    /// The returned task is discarded, so SearchAsync catches business errors itself instead of
    /// leaving them unobserved.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    private async Task SearchAsync()
    {
        try { await LoadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    partial void OnSelectedChanged(Customer? value) => _ = LoadHistoryAsync(value);

    private async Task LoadHistoryAsync(Customer? c)
    {
        // The lists are emptied before any await, so the previous customer's rows are never shown
        // next to the newly selected customer.
        History.Clear();
        Repairs.Clear();
        HistoryTotal = 0;
        if (c is null) return;
        try
        {
            var sales = await _catalog.CustomerHistoryAsync(c.Id);
            // Another customer may have been selected during each await; its own load will fill the
            // lists, so these rows are discarded. A list is cleared again before it is filled, so
            // two loads for a customer selected twice leave one copy.
            if (Selected != c) return;
            History.Clear();
            foreach (var s in sales) History.Add(s);
            // Only completed sales count: a completed sale of 100 plus a sale of 40 in another
            // status gives a total of 100.
            HistoryTotal = sales.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);

            var repairs = await _repairs.CustomerRepairsAsync(c.Id);
            if (Selected != c) return;
            Repairs.Clear();
            foreach (var r in repairs) Repairs.Add(new RepairRow(r));
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    [RelayCommand]
    private Task AddAsync() => EditAsync(null);

    [RelayCommand]
    private async Task EditAsync(Customer? c)
    {
        var vm = App.Services.GetRequiredService<PartyEditorViewModel>();
        vm.LoadCustomer(c);
        if (Dialogs.Show(vm) != true) return;
        // For a new customer c is null, so the reload keeps no id and selects the first customer
        // in the list.
        await RunAsync(() => LoadAsync(c?.Id));
    }

    [RelayCommand]
    private Task EditSelectedAsync() => Selected is null ? Task.CompletedTask : EditAsync(Selected);
}
