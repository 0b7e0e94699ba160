/*
 * Lists phone units filtered by search text and status, shows the selected unit's event history,
 * and lets users with product rights add, edit, reserve or unreserve units and print labels.
 * Changing the search text or status filter triggers a reload, and a sequence counter discards
 * results from reloads that have been overtaken. Each reload rebuilds Items and reselects a unit,
 * and that selection change starts a history load. Commands that change a unit reload with that
 * unit's id so the selection stays on it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public static class PhoneLabels
{
    /// <summary>
    /// Any status other than InStock or Reserved falls to the default arm and is labelled as sold.
    /// </summary>
    public static string Status(PhoneStatus s) => s switch { PhoneStatus.InStock => "En stock", PhoneStatus.Reserved => "Réservé", _ => "Vendu" };
}

[RequiresPermission(Permission.Stock)]
public sealed partial class PhonesViewModel : ViewModelBase, INavigable
{
    private readonly PhoneService _phones;
    private readonly ShellViewModel _shell;
    private readonly UserSession _session;
    private readonly ReceiptPrinter _printer;
    /// <summary>
    /// Incremented by each reload; only the reload holding the latest value may rewrite Items.
    /// </summary>
    private int _seq;

    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Matched as text in ReloadAsync; null or any unrecognised value means no status filter.
    /// </summary>
    [ObservableProperty] private string? _statusFilter = "InStock";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReserve), nameof(ReserveLabel))] private PhoneRow? _selected;

    public PhonesViewModel(PhoneService phones, ShellViewModel shell, UserSession session, ReceiptPrinter printer)
    {
        _phones = phones; _shell = shell; _session = session; _printer = printer;
    }

    public ObservableCollection<PhoneRow> Items { get; } = [];
    public ObservableCollection<PhoneEvent> History { get; } = [];

    public bool CanManage => _session.Has(Permission.Products);
    public bool ShowCost => _session.Has(Permission.CostPrices);
    /// <summary>
    /// Sold units cannot be reserved or unreserved, and no selection gives false.
    /// </summary>
    public bool CanReserve => CanManage && Selected is { IsSold: false };
    public string ReserveLabel => Selected?.IsReserved == true ? "Lever la réservation" : "Réserver";

    public async Task OnNavigatedToAsync(object? parameter)
    {
        if (parameter is string search) SearchText = search;
        await ReloadAsync();
    }

    partial void OnSearchTextChanged(string value) => Refresh();
    partial void OnStatusFilterChanged(string? value) => Refresh();
    /// <summary>
    /// Not awaited; LoadHistoryAsync shows BusinessException failures as toasts itself.
    /// </summary>
    partial void OnSelectedChanged(PhoneRow? value) => _ = LoadHistoryAsync(value);

    /// <summary>
    /// Async void because the property-change hooks cannot await; only BusinessException is caught,
    /// so other failures are not handled here.
    /// </summary>
    private async void Refresh()
    {
        try { await ReloadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    private async Task ReloadAsync(int? keep = null)
    {
        int seq = ++_seq;
        PhoneStatus? status = StatusFilter switch { "InStock" => PhoneStatus.InStock, "Reserved" => PhoneStatus.Reserved, "Sold" => PhoneStatus.Sold, _ => null };
        var rows = await _phones.SearchAsync(SearchText, status);
        // If another reload started during the search, say this one holds 3 while _seq is now 4,
        // its rows are dropped.
        if (seq != _seq) return;

        // An explicit keep id wins over the current selection; if that id is absent from the new
        // rows, the first row is chosen, or null when there are none.
        int? id = keep ?? Selected?.Unit.Id;
        Items.Clear();
        foreach (var r in rows) Items.Add(new PhoneRow(r));
        Selected = Items.FirstOrDefault(r => r.Unit.Id == id) ?? Items.FirstOrDefault();
    }

    private async Task LoadHistoryAsync(PhoneRow? row)
    {
        // Cleared before the await so the previous unit's events are not shown while the new ones
        // load.
        History.Clear();
        if (row is null) return;
        try
        {
            var events = await _phones.HistoryAsync(row.Unit.Id);
            // Quick selection changes start several history loads; a load whose row is no longer
            // selected discards its events rather than mixing them into the newer row's history.
            // The list is cleared again before it is filled, so two loads for a row selected twice
            // leave one copy.
            if (Selected != row) return;
            History.Clear();
            foreach (var e in events) History.Add(e);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        if (!CanManage) return;
        var vm = App.Services.GetRequiredService<PhoneEditorViewModel>();
        // The dialog opens only if the editor loaded without failure.
        if (!await RunAsync(() => vm.LoadAsync(null))) return;
        // Reloads with the saved unit's id so a newly added phone ends up selected.
        if (Dialogs.Show(vm) == true) await RunAsync(() => ReloadAsync(vm.SavedId));
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Selected is not { } row || !CanManage) return;
        var vm = App.Services.GetRequiredService<PhoneEditorViewModel>();
        if (!await RunAsync(() => vm.LoadAsync(row.Unit.Id))) return;
        if (Dialogs.Show(vm) == true) await RunAsync(() => ReloadAsync(row.Unit.Id));
    }

    [RelayCommand]
    private async Task ToggleReservedAsync()
    {
        if (Selected is not { IsSold: false } row || !CanManage) return;
        // Flips the current state, and the success message chosen matches the direction.
        bool reserve = !row.IsReserved;
        if (await RunAsync(() => _phones.SetReservedAsync(row.Unit.Id, reserve), reserve ? "Appareil réservé." : "Réservation levée."))
            await RunAsync(() => ReloadAsync(row.Unit.Id));
    }

    [RelayCommand]
    private Task OpenModelsAsync() => _shell.GoAsync(nameof(ProductsViewModel), ProductKind.Phone);

    [RelayCommand]
    private async Task PrintLabelAsync()
    {
        if (Selected is not { } row) return;
        var u = row.Unit;
        // Passes a title, three text lines and the internal code; a missing product gives an empty
        // first line.
        await _printer.PrintLabelAsync(
            "Étiquette " + u.InternalCode,
            [u.Product?.Name ?? "", "IMEI " + u.Imei1, $"{row.ConditionLabel} · {Money.Format(u.SalePrice, "DA")}"],
            u.InternalCode);
    }
}
