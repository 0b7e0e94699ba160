/*
 * Backs the stock screen. It loads every product once, derives the totals and counters, and
 * filters the list in memory. It also shows stock movements for a date range and opens the dialogs
 * for recording or reversing a movement. Navigation reads the expiry settings before the first
 * load, so the expiry checks use them. The list is reloaded before the history after navigation,
 * refresh, a recorded movement or a reversal. Property-change hooks re-run the filter or the
 * history query when their inputs change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Stock : liste, filtres (dont alertes expiration), détail et mouvements récents.</summary>
[RequiresPermission(Permission.Stock)]
public sealed partial class StockViewModel : ViewModelBase, INavigable
{
    private readonly StockLookupService _lookup;
    private readonly StockService _stock;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    /// <summary>
    /// Used only by the reversal command.
    /// </summary>
    private readonly AdminService _admin;

    public StockViewModel(StockLookupService lookup, StockService stock, SettingsService settings,
        UserSession session, AdminService admin)
    {
        _lookup = lookup;
        _stock = stock;
        _settings = settings;
        _session = session;
        _admin = admin;
    }

    /// <summary>Annuler le mouvement sélectionné (+ inverse) — propriétaire.</summary>
    public bool IsOwner => _session.Current?.IsOwner ?? false;

    /// <summary>
    /// Warns when no movement is selected and asks for confirmation. Both reloads run only if
    /// RunAsync reports that the reversal succeeded. In the prompt, the format string always shows
    /// a sign: 2.5 displays as "+2.5" and -3 as "-3".
    /// </summary>
    [RelayCommand]
    private async Task ReverseMovementAsync()
    {
        if (SelectedMovement is null)
        {
            Toasts.Warning("Sélectionnez un mouvement.");
            return;
        }
        var m = SelectedMovement.Movement;
        if (!Dialogs.Confirm("Annuler le mouvement",
            $"Annuler ce mouvement ({m.Quantity:+0.###;-0.###} sur « {m.Product?.Name} ») ?\nUn mouvement inverse sera enregistré.",
            "Annuler le mouvement", danger: true))
            return;
        // The id is copied into a local, so the lambda uses the value read here rather than
        // reading SelectedMovement when it runs.
        var mid = m.Id;
        if (await RunAsync(() => _admin.ReverseStockMovementAsync(mid), "Mouvement annulé, stock corrigé."))
            await RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });
    }

    public ObservableCollection<Product> Items { get; } = new();
    public ObservableCollection<MovementRow> Movements { get; } = [];
    [ObservableProperty] private MovementRow? _selectedMovement;

    /// <summary>
    /// The full, unfiltered product list. Items is the filtered projection of it, rebuilt by
    /// ApplyFilter.
    /// </summary>
    private List<Product> _all = [];
    /// <summary>
    /// Defaults to 30 until OnNavigatedToAsync replaces it with the value from settings.
    /// </summary>
    private int _expiryDays = 30;

    /// <summary>Valeurs monétaires du stock visibles (coût caché sinon).</summary>
    public bool ShowCost => _session.Has(Permission.CostPrices);
    /// <summary>Modifier produit / mouvement / ajustement d'inventaire.</summary>
    public bool CanEdit => _session.Has(Permission.Stock);
    /// <summary>
    /// SearchText, Filter and Selected carry NotifyPropertyChangedFor, so the UI re-reads this
    /// value when any of them changes.
    /// </summary>
    public bool CanMove => CanEdit && Selected is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMove))]
    private string _searchText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMove))]
    private StockFilter _filter;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMove))]
    private Product? _selected;

    [ObservableProperty] private decimal _stockValue;
    [ObservableProperty] private int _productCount, _lowCount, _outCount, _expiryCount;
    [ObservableProperty] private bool _expiryEnabled;
    private int _tabIndex;
    public int TabIndex { get => _tabIndex; set { SetProperty(ref _tabIndex, value); } }
    // Historique : par défaut les 30 derniers jours.
    [ObservableProperty] private DateTime? _historyFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _historyTo = DateTime.Today;
    [ObservableProperty] private bool _historySelectedOnly;

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // Read before LoadAsync, because IsExpiring depends on ExpiryEnabled and _expiryDays.
        var s = await _settings.GetAsync();
        ExpiryEnabled = s.ExpiryEnabled;
        _expiryDays = s.ExpiryAlertDays;
        // The string "alerts" selects the alerts filter. Any other string parameter becomes the
        // search text.
        if (parameter is "alerts") Filter = StockFilter.Alerts;
        else if (parameter is string term) SearchText = term; // recherche pré-remplie (clic ligne surveillance)
        await LoadAsync();
        await LoadHistoryCoreAsync();
    }

    private async Task LoadAsync()
    {
        // Restores the selection by id after reloading. If the product is gone or filtered out,
        // Selected becomes null.
        var keep = Selected?.Id;
        _all = await _lookup.StockListAsync();
        // Only positive quantities count, so products with negative stock do not lower the total
        // value.
        StockValue = _all.Where(p => p.Quantity > 0).Sum(p => p.StockValue);
        ProductCount = _all.Count;
        LowCount = _all.Count(p => p.State == StockState.Low);
        OutCount = _all.Count(p => p.State == StockState.Out);
        ExpiryCount = _all.Count(IsExpiring);
        ApplyFilter();
        Selected = Items.FirstOrDefault(p => p.Id == keep);
    }

    /// <summary>
    /// Any date up to today plus _expiryDays matches, and that includes dates already past. With 30
    /// days, a date 10 days ago and one 29 days ahead both count. Returns false when expiry is
    /// disabled or no date is set.
    /// </summary>
    private bool IsExpiring(Product p) => ExpiryEnabled && p.ExpiryDate is { } d
        && d <= DateTime.Today.AddDays(_expiryDays);

    private void ApplyFilter()
    {
        var term = SearchText.Trim();
        // Alerts combines low and out-of-stock products with expiring ones. Any other filter value
        // shows every product.
        IEnumerable<Product> seq = _all.Where(p => Filter switch
        {
            StockFilter.Low => p.State == StockState.Low,
            StockFilter.Out => p.State == StockState.Out,
            StockFilter.Expiry => IsExpiring(p),
            StockFilter.Alerts => p.State != StockState.Ok || IsExpiring(p),
            _ => true
        });
        // Name, reference and category match case-insensitively under the current culture.
        // Barcodes use a plain Contains, which is case-sensitive.
        if (term.Length > 0)
            seq = seq.Where(p => p.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || (p.Reference?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (p.Category?.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || p.Barcodes.Any(b => b.Code.Contains(term)));
        // The bound collection is get-only, so it is cleared and refilled instead of being
        // replaced.
        Items.Clear();
        foreach (var p in seq) Items.Add(p);
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnFilterChanged(StockFilter value) => ApplyFilter();

    /// <summary>Recherche de l'historique (période + produit sélectionné) — bouton ou changement en direct.</summary>
    [RelayCommand]
    private Task LoadHistoryAsync() => RunAsync(LoadHistoryCoreAsync);

    /// <summary>
    /// A new selection changes the history only when history is restricted to the selected product.
    /// </summary>
    partial void OnSelectedChanged(Product? value) { if (HistorySelectedOnly) LoadHistoryAsync(); }
    partial void OnHistoryFromChanged(DateTime? value) => LoadHistoryAsync();
    partial void OnHistoryToChanged(DateTime? value) => LoadHistoryAsync();
    partial void OnHistorySelectedOnlyChanged(bool value) => LoadHistoryAsync();

    private async Task LoadHistoryCoreAsync()
    {
        // When restricting with nothing selected, -1 is passed; the unrestricted case passes null.
        // One day is added to the To date, so movements made during that day fall before the
        // bound. At most 1000 movements are requested.
        var moves = await _stock.HistoryAsync(
            HistorySelectedOnly ? Selected?.Id ?? -1 : null,
            HistoryFrom?.Date, HistoryTo?.Date.AddDays(1), 1000);
        Movements.Clear();
        foreach (var m in moves) Movements.Add(new MovementRow(m));
    }

    [RelayCommand]
    private async Task MoveAsync(string operation)
    {
        if (Selected is null)
        {
            Toasts.Warning("Sélectionnez d'abord un produit dans la liste.");
            return;
        }
        // A new StockMovementViewModel is taken from the container for each dialog. The command
        // parameter must be a StockOperation member name, or Enum.Parse throws.
        var vm = App.Services.GetRequiredService<StockMovementViewModel>();
        vm.Init(Selected, Enum.Parse<StockOperation>(operation));
        // Reloads only when the dialog returns true.
        if (Dialogs.Show(vm) != true) return;
        await RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () => { await LoadAsync(); await LoadHistoryCoreAsync(); });

    [RelayCommand]
    private void Export()
    {
        var path = Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", $"Stock {DateTime.Now:yyyy-MM-dd}.xlsx");
        if (path is null) return;
        // Cost columns are added only with ShowCost. The rows below add their cost cells under the
        // same condition and in the same order, so cells stay under their headers.
        var headers = new List<string> { "Produit", "Code-barres", "Catégorie", "Quantité" };
        if (ShowCost) headers.Add("Prix d'achat");
        headers.Add("Prix de vente");
        if (ShowCost) headers.Add("Valeur du stock");
        headers.AddRange(["Stock minimum", "État"]);
        var rows = Items.Select(p =>
        {
            // Only the first barcode is exported, or null when the product has none.
            var row = new List<object> { p.Name, p.Barcodes.FirstOrDefault()?.Code, p.Category?.Name, p.Quantity };
            if (ShowCost) row.Add(p.PurchasePrice);
            row.Add(p.SalePrice);
            if (ShowCost) row.Add(p.StockValue);
            row.AddRange([p.MinStock,
                p.State == StockState.Out ? "Rupture" : p.State == StockState.Low ? "Stock faible" : "En stock"]);
            return (IReadOnlyList<object>)row;
        }).ToList();
        var summary = new List<(string, string)>
        {
            ("Produits", ProductCount.ToString()),
            ("Stock faible", LowCount.ToString()),
            ("Ruptures", OutCount.ToString())
        };
        // When costs are visible, the purchase-price value is placed as the first summary entry.
        if (ShowCost) summary.Insert(0, ("Valeur du stock (prix d'achat)", Money.Format(StockValue, "DA")));
        try
        {
            ExportService.ToExcel(path, "État du stock", summary,
                [new ExportService.Section("Stock", headers, rows)]);
            Toasts.Success("Export Excel enregistré.");
        }
        catch (IOException ex) { Toasts.Error("Export impossible : " + ex.Message); }
    }
}
