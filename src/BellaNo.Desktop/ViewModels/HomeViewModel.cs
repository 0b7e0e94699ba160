/*
 * Builds the home dashboard. On each navigation, OnNavigatedToAsync rebuilds the greeting and the
 * permission-filtered tiles. It then loads repair counts (only when the session holds the repair
 * permission), the day's sales figures from the report service and stock alert counts, and finally
 * asks the shell to refresh its alerts. Generated observable properties notify the view as each
 * value is assigned, while the computed properties are re-announced by hand. Commands only forward
 * to the shell's navigation by view model name, sometimes with a parameter.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Accueil tableau de bord mobile : chiffres du jour, accès rapides, indicateurs.</summary>
public sealed partial class HomeViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Each tile targets a view model by name plus an optional parameter; the two product tiles
    /// share ProductsViewModel and differ only by their ProductKind parameter.
    /// </summary>
    private static readonly HomeTile[] AllTiles =
    [
        new("Réparations", "Dépôts, suivi et livraisons", "🔧", "#10B981", "RepairsViewModel", null, Permission.Repairs),
        new("Téléphones", "Neufs et occasion, par IMEI", "📱", "#3B82F6", "PhonesViewModel", null, Permission.Products),
        new("Accessoires", "Coques, chargeurs, audio…", "🎧", "#EC4899", "ProductsViewModel", ProductKind.Accessory, Permission.Products),
        new("Pièces détachées", "Écrans, batteries, connecteurs…", "🔋", "#F97316", "ProductsViewModel", ProductKind.Part, Permission.Products),
        new("Clients", "Achats et réparations", "👥", "#06B6D4", "CustomersViewModel", null, Permission.Clients),
        new("Achats", "Fournisseurs et réapprovisionnement", "🚚", "#8B5CF6", "PurchasesViewModel", null, Permission.Purchases),
        new("Stock", "Mouvements et alertes", "📦", "#64748B", "StockViewModel", null, Permission.Stock),
        new("Statistiques", "Ventes, bénéfices, employés", "📊", "#22C55E", "ReportsViewModel", null, Permission.Reports),
    ];

    private readonly ShellViewModel _shell;
    private readonly ReportService _reports;
    private readonly StockService _stock;
    private readonly RepairService _repairs;
    private readonly UserSession _session;
    private readonly SettingsService _settings;

    public HomeViewModel(ShellViewModel shell, ReportService reports, StockService stock, RepairService repairs, UserSession session, SettingsService settings)
    {
        _shell = shell;
        _reports = reports;
        _stock = stock;
        _repairs = repairs;
        _session = session;
        _settings = settings;
    }

    /// <summary>Tuiles visibles selon les permissions du compte connecté.</summary>
    public ObservableCollection<HomeTile> Tiles { get; } = [];

    /// <summary>
    /// Read from the session on each access, so it raises no change notification itself;
    /// OnNavigatedToAsync announces it after loading.
    /// </summary>
    public bool CanSeeRepairs => _session.Has(Permission.Repairs);

    [ObservableProperty] private int _repairsInProgress;
    [ObservableProperty] private int _repairsToDeliver;
    [ObservableProperty] private int _repairsDeliveredToday;
    [ObservableProperty] private decimal _todayRevenue;
    [ObservableProperty] private decimal? _todayProfit;
    [ObservableProperty] private decimal? _change;
    [ObservableProperty] private int _todaySales;
    [ObservableProperty] private bool _ownSalesOnly;
    [ObservableProperty] private IReadOnlyList<decimal> _week = [];
    [ObservableProperty] private IReadOnlyList<string> _weekLabels = [];
    [ObservableProperty] private int _outOfStock;
    [ObservableProperty] private int _lowStock;
    [ObservableProperty] private int _expiring;
    [ObservableProperty] private string _greeting = "";

    public ObservableCollection<Sale> RecentSales { get; } = [];

    public bool CanSell => _session.Has(Permission.Sales);
    public bool CanSeeProducts => _session.Has(Permission.Products);
    public bool CanSeeStock => _session.Has(Permission.Stock);
    public bool CanSeeReports => _session.Has(Permission.Reports);
    /// <summary>
    /// Derived from TodayProfit without automatic notification, which is why the load method raises
    /// ShowProfit explicitly once the figures are set.
    /// </summary>
    public bool ShowProfit => TodayProfit is not null;
    public string RevenueTitle => OwnSalesOnly ? "Mes ventes du jour" : "Ventes du jour";

    /// <summary>Recharge le tableau de bord à chaque affichage.</summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        var hour = DateTime.Now.Hour;
        // Any hour from 0 to 17 gives Bonjour, and 18 to 23 gives Bonsoir; 17:59 is still Bonjour.
        var hello = hour < 18 ? "Bonjour" : "Bonsoir";
        var shop = (await _settings.GetAsync()).ShopName;
        // With no current user the name interpolates as empty, leaving only the shop part
        // meaningful.
        Greeting = $"{hello} {_session.Current?.DisplayName}, bienvenue chez {shop}";
        // Clearing first keeps repeated visits from duplicating tiles and applies any change of
        // permissions.
        Tiles.Clear();
        // A tile with a null permission is always kept; otherwise the session must hold that
        // permission.
        foreach (var tile in AllTiles.Where(t => t.Permission is not { } p || _session.Has(p)))
        {
            Tiles.Add(tile);
        }

        // Without the repair permission the counters are not reloaded and keep their previous
        // values.
        if (CanSeeRepairs)
        {
            (RepairsInProgress, RepairsToDeliver, RepairsDeliveredToday) = await _repairs.DashboardAsync();
        }

        OnPropertyChanged(nameof(CanSeeRepairs));

        var d = await _reports.DashboardAsync();
        TodayRevenue = d.TodayRevenue;
        TodayProfit = d.TodayProfit;
        Change = d.ChangeVsYesterdayPct;
        TodaySales = d.TodaySales;
        OwnSalesOnly = d.OwnSalesOnly;
        Week = d.Last7Days.Select(x => x.Revenue).ToList();
        // The French abbreviated day name is cut to its first three characters, for example "lun."
        // becomes "lun".
        WeekLabels = d.Last7Days.Select(x => x.Day.ToString("ddd", new CultureInfo("fr-FR"))[..3]).ToList();
        RecentSales.Clear();
        foreach (var s in d.RecentSales)
        {
            RecentSales.Add(s);
        }

        var alerts = await _stock.AlertsAsync();
        // Alerts are counted by exact French kind strings; a kind matching none of the three is
        // counted nowhere.
        OutOfStock = alerts.Count(a => a.Kind == "Rupture");
        LowStock = alerts.Count(a => a.Kind == "Faible");
        Expiring = alerts.Count(a => a.Kind == "Péremption");
        OnPropertyChanged("ShowProfit");
        OnPropertyChanged(nameof(RevenueTitle));
        // Runs last, after all dashboard values are set, so the shell refreshes its own alert
        // state.
        await _shell.RefreshAlertsAsync();
    }

    [RelayCommand] private Task NewSaleAsync() => _shell.GoAsync(nameof(PosViewModel));
    /// <summary>
    /// Passes the tile's target and parameter unchanged, so Accessoires opens ProductsViewModel
    /// with ProductKind.Accessory.
    /// </summary>
    [RelayCommand] private Task OpenTileAsync(HomeTile t) => _shell.GoAsync(t.ViewModel, t.Parameter);
    [RelayCommand] private Task OpenRepairsAsync() => _shell.GoAsync(nameof(RepairsViewModel));
    [RelayCommand] private Task OpenStockAsync() => _shell.GoAsync(nameof(StockViewModel));
    [RelayCommand] private Task OpenReportsAsync() => _shell.GoAsync(nameof(ReportsViewModel));
    [RelayCommand] private Task OpenHistoryAsync() => _shell.GoAsync(nameof(HistoryViewModel));
    /// <summary>
    /// Same target as OpenStock, but the "alerts" parameter is handed to the stock view on arrival.
    /// </summary>
    [RelayCommand] private Task OpenAlertsAsync() => _shell.GoAsync(nameof(StockViewModel), "alerts");
}
