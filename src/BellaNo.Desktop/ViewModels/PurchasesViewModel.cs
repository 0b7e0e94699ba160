/*
 * Lists stock purchases for a date range and an optional supplier, and lets the user create, edit,
 * delete or export them to PDF. On navigation the supplier filter is filled with an "all
 * suppliers" entry followed by the active suppliers, and then the list is loaded once. After that,
 * every change to a filter starts a new load. A sequence counter makes sure only the newest load
 * writes its rows. Creating, editing and deleting each reload the list only after their step
 * succeeds.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Liste des achats de stock (factures fournisseurs) enregistrés.</summary>
[RequiresPermission(Permission.Purchases)]
public sealed partial class PurchasesViewModel(
    PurchaseService purchases,
    CatalogService catalog,
    SettingsService settings,
    AdminService admin,
    UserSession session) : ViewModelBase, INavigable
{
    private readonly PurchaseService _purchases = purchases;
    private readonly CatalogService _catalog = catalog;
    private readonly SettingsService _settings = settings;
    private readonly AdminService _admin = admin;
    private readonly UserSession _session = session;

    /// <summary>
    /// The filter defaults to the current month so far, from the 1st up to today.
    /// </summary>
    [ObservableProperty] private DateTime? _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private Supplier? _supplier;
    [ObservableProperty] private Purchase? _selected;
    /// <summary>True si l'utilisateur connecté est le propriétaire.</summary>
    public bool IsOwner => _session.Current?.IsOwner ?? false;
    [ObservableProperty] private decimal _periodTotal;
    private bool _ready;
    /// <summary>
    /// Each load takes the next value, and only the load holding the latest value may replace
    /// Items.
    /// </summary>
    private int _seq;

    partial void OnFromChanged(DateTime? value)
    {
        // Reloads whenever a filter changes once the screen is ready. The task is discarded, so
        // overlapping loads are not awaited; a load overtaken by a newer one drops its rows.
        if (_ready) _ = LoadAsync();
    }

    partial void OnToChanged(DateTime? value)
    {
        if (_ready) _ = LoadAsync();
    }

    partial void OnSupplierChanged(Supplier? value)
    {
        if (_ready) _ = LoadAsync();
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        Purchase? p = Selected;
        if (p is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }
        // A fresh editor is taken from the container each time. It is shown only if loading the
        // purchase succeeded, and the list reloads only when the dialog returns true.
        PurchaseEditorViewModel vm = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        var ok = await RunAsync(() => vm.LoadForEditAsync(p));
        if (!ok) return;
        if (Dialogs.Show(vm) != true) return;
        await RunAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        Purchase? p = Selected;
        if (p is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }
        if (!Dialogs.Confirm("Supprimer l'achat",
            $"Supprimer définitivement l'achat {p.Number} ({Money.Format(p.Total, "DA")}) ?\n\n" +
            "Les quantités de cette facture seront retirées du stock.",
            "Supprimer", danger: true)) return;
        // The list is reloaded only when the deletion run reports success.
        if (await RunAsync(() => _admin.DeletePurchaseAsync(p.Id), $"Achat {p.Number} supprimé, stock corrigé."))
            await RunAsync(LoadCoreAsync);
    }
    public ObservableCollection<Supplier> Suppliers { get; } = [];
    public ObservableCollection<Purchase> Items { get; } = [];

    /// <summary>'Tous les fournisseurs' — option du filtre par défaut.</summary>
    private static readonly Supplier AllSuppliers = new() { Id = 0, Name = "Tous les fournisseurs" };

    public async Task OnNavigatedToAsync(object? parameter)
    {
        Suppliers.Clear();
        Suppliers.Add(AllSuppliers);
        // Inactive suppliers are left out of the filter list.
        foreach (Supplier s in await _catalog.ListSuppliersAsync(includeInactive: false)) Suppliers.Add(s);
        // Clearing _ready stops OnSupplierChanged from starting a second load while the default is
        // set. The explicit load below then runs only once.
        _ready = false;
        Supplier = AllSuppliers;
        _ready = true;
        await LoadCoreAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(LoadCoreAsync);

    private async Task LoadCoreAsync()
    {
        // A missing From means no lower bound. b is the start of the day after To, so purchases
        // made at any time on the To day fall before it: To = 15 March gives b = 16 March 00:00. A
        // missing To means no upper bound.
        DateTime a = (From ?? DateTime.MinValue).Date;
        DateTime b = To is { } to ? to.Date.AddDays(1) : DateTime.MaxValue;
        var seq = ++_seq;
        List<Purchase> list = await _purchases.ListAsync(a, b, Supplier is { Id: > 0 } s ? s.Id : null);
        // A newer load started while this one was awaiting, so its results are dropped.
        if (seq != _seq) return;
        Items.Clear();
        foreach (Purchase p in list) Items.Add(p);
        PeriodTotal = list.Sum(p => p.Total);
        // The selection moves to the first row, or to null when the list is empty.
        Selected = Items.FirstOrDefault();
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        PurchaseEditorViewModel vm = App.Services.GetRequiredService<PurchaseEditorViewModel>();
        var ok = await RunAsync(vm.LoadAsync);
        if (!ok) return;
        if (Dialogs.Show(vm) != true) return;
        await RunAsync(LoadCoreAsync);
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        Purchase? p = Selected;
        if (p is null)
        {
            Toasts.Warning("Sélectionnez une facture.");
            return;
        }
        string? path = Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", $"Achat {p.Number}.pdf");
        if (path is null) return;
        string shop = (await _settings.GetAsync()).ShopName;
        var info = new List<(string Label, string Value)>
        {
            ("N° interne", p.Number),
            ("Fournisseur", p.Supplier?.Name ?? "—"),
            ("N° facture fournisseur", p.InvoiceNumber ?? "—"),
            ("Date", p.Date.ToString("dd/MM/yyyy")),
            ("Saisi par", p.User?.DisplayName ?? "—"),
            ("Total", Money.Format(p.Total, "DA"))
        };
        if (!string.IsNullOrWhiteSpace(p.Notes)) info.Add(("Notes", p.Notes!));
        // Quantity is turned into text with at most three decimals, so 2.5 becomes "2.5" and 3
        // becomes "3". Unit cost and line total are passed as raw values.
        List<IReadOnlyList<object?>> rows = [.. p.Lines.Select(l => (IReadOnlyList<object?>)new object?[]
            { l.ProductName, l.Quantity.ToString("0.###"), l.UnitCost, l.LineTotal })];
        try
        {
            ExportService.ToPdf(path, shop, $"Facture d'achat {p.Number}", info,
            [
                new ExportService.Section("Lignes",
                    ["Produit", "Quantité", "Prix unitaire (DA)", "Total (DA)"], rows)
            ]);
            Toasts.Success("PDF enregistré.");
        }
        catch (IOException ex)
        {
            Toasts.Error($"Export impossible : {ex.Message}");
        }
    }
}
