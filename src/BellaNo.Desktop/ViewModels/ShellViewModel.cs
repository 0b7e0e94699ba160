/*
 * Builds the side menu allowed for the signed-in user, tracks which entry matches the open page,
 * and feeds the top and status bars with the shop name, a clock, the licence text and the stock
 * alerts. All navigation goes through GoAsync, which finds a view-model type by name and hands it
 * to the Navigator. The Navigator's Navigated event then sets CurrentPage and updates the
 * highlighted entry. InitializeAsync must run after login because the menu and user properties
 * read the current session, and it ends by opening the home page.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Desktop.Ui;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Entrée du menu latéral.</summary>
public sealed partial class NavEntry(string label, string glyph, string viewModel, Permission? permission,
    object? parameter = null) : ObservableObject
{
    public string Label { get; } = label;
    public string Glyph { get; } = glyph;
    public string ViewModel { get; } = viewModel;
    public Permission? Permission { get; } = permission;
    /// <summary>Argument transmis au module (ex. <c>ProductKind</c> pour ouvrir Accessoires ou
    /// Pièces en mettant la bonne catégorie déjà cochée).</summary>
    public object? Parameter { get; } = parameter;
    /// <summary>
    /// Observable so that the menu highlight follows the changes made by the Navigated handler.
    /// </summary>
    [ObservableProperty] private bool _isActive;
}

/// <summary>Cadre principal : barre supérieure, menu latéral, page courante et barre d'état.</summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly Navigator _navigator;
    private readonly UserSession _session;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;
    private readonly StockService _stock;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Holds the ProductKind given to the latest GoAsync call until the Navigated handler uses it;
    /// any other kind of parameter is stored as null.
    /// </summary>
    private object? _pendingParameter;

    public ObservableCollection<NavEntry> Menu { get; } = [];
    public ObservableCollection<StockAlert> Alerts { get; } = [];

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private DateTime _now = DateTime.Now;
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _alertsOpen;
    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private bool _licenseWarning;
    [ObservableProperty] private string _editionLabel = "Version Pro";

    /// <summary>Tout le menu possible — chaque élément n'apparaît que si l'utilisateur a la
    /// permission correspondante (le propriétaire voit tout).</summary>
    private static readonly NavEntry[] AllEntries =
    [
        new("Accueil", Glyphs.Home, "HomeViewModel", null),
        new("Nouvelle vente", Glyphs.Cart, "PosViewModel", Permission.Sales),
        new("Réparations", Glyphs.Repair, "RepairsViewModel", Permission.Repairs),
        new("Téléphones", Glyphs.Phone, "PhonesViewModel", Permission.Stock),
        new("Accessoires", Glyphs.Product, "ProductsViewModel", Permission.Stock, ProductKind.Accessory),
        new("Pièces détachées", Glyphs.Repair, "ProductsViewModel", Permission.Stock, ProductKind.Part),
        new("Stock", Glyphs.Stock, "StockViewModel", Permission.Stock),
        new("Achats", Glyphs.Purchase, "PurchasesViewModel", Permission.Purchases),
        new("Fournisseurs", Glyphs.Supplier, "SuppliersViewModel", Permission.Purchases),
        new("Clients", Glyphs.Customers, "CustomersViewModel", Permission.Clients),
        new("Statistiques", Glyphs.Reports, "ReportsViewModel", Permission.Reports),
        new("Profils", Glyphs.Employees, "EmployeesViewModel", null), // propriétaire uniquement (testé en plus)
        new("Historique des ventes", Glyphs.History, "HistoryViewModel", Permission.Sales),
        new("Caisse", Glyphs.Cash, "CashRegisterViewModel", Permission.Cash),
        new("Paramètres", Glyphs.Settings, "SettingsViewModel", Permission.Settings),
    ];

    public ShellViewModel(MainViewModel main, Navigator navigator, UserSession session, SettingsService settings,
        LicenseService license, StockService stock)
    {
        _main = main;
        _navigator = navigator;
        _session = session;
        _settings = settings;
        _license = license;
        _stock = stock;

        // An entry is highlighted only when both its type name and its parameter match, because
        // Accessoires and Pièces détachées share ProductsViewModel and differ only by ProductKind.
        // For example, a search passes a string, so the pending value is null and neither product
        // entry lights up.
        _navigator.Navigated += page =>
        {
            CurrentPage = page;
            var name = page.GetType().Name;
            foreach (var entry in Menu)
                entry.IsActive = entry.ViewModel == name && Equals(entry.Parameter, _pendingParameter);
            // Cleared so that a later navigation not started through GoAsync does not reuse an old
            // kind.
            _pendingParameter = null;
        };
        // Keeps the top bar in step when the shop name is changed in settings after startup.
        _settings.Changed += s => ShopName = s.ShopName;

        // Ticks every second to refresh Now for the clock display; a DispatcherTimer raises Tick
        // on the UI thread, so the property is set directly.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => Now = DateTime.Now;
        _clock.Start();
    }

    public string UserName => _session.Current?.DisplayName ?? "";
    /// <summary>
    /// Owner status takes priority over the role name; a non-owner with no role is shown as
    /// Employé.
    /// </summary>
    public string UserRole => _session.Current is { IsOwner: true } ? "Propriétaire" : _session.Current?.Role?.Name ?? "Employé";
    public bool IsOwner => _session.Current?.IsOwner ?? false;

    /// <summary>Chargé une fois la connexion réussie : construit le menu selon les droits,
    /// l'en-tête d'état (boutique, licence) et la première liste d'alertes.</summary>
    public async Task InitializeAsync()
    {
        // Cleared first so that a new login after a logout does not add the entries twice.
        Menu.Clear();
        foreach (var entry in AllEntries)
        {
            // « Profils » : pas de permission, propriétaire seul.
            var allowed = entry.ViewModel == "EmployeesViewModel" ? IsOwner
                : entry.Permission is { } p ? _session.Has(p) : true;
            // Entries with no permission, such as Accueil, are always kept; Profils also has none
            // but passes only for the owner.
            if (allowed) Menu.Add(entry);
        }
        // These getters read the session directly, so their change notifications are raised by
        // hand once the user is known.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(IsOwner));
        ShopName = (await _settings.GetAsync()).ShopName;

        // When the licence has no data, the texts keep their defaults: an empty licence text and
        // Version Pro.
        var license = _license.Current;
        if (license?.Data is { } data)
        {
            var left = license.DaysLeft(DateTime.Now);
            // Example: a non-lifetime licence with 12 days left shows "Licence : 12 j restants"
            // and sets the warning, while one with 90 days left shows "Licence active"; a demo
            // always shows the days left.
            LicenseText = data is { IsDemo: true } ? $"DÉMO : {left} j restants"
                : data is { IsLifetime: false } && left <= 30 ? $"Licence : {left} j restants"
                : data is { IsLifetime: true } ? "Licence à vie" : "Licence active";
            LicenseWarning = data.IsDemo || left <= 30;
            EditionLabel = data is { IsDemo: true } ? "Version Démo" : "Version Pro";
        }

        // Alerts are loaded before the home page opens, so the first page can rely on them.
        await RefreshAlertsAsync();
        await GoAsync("HomeViewModel");
    }

    public async Task RefreshAlertsAsync()
    {
        // The list is rebuilt from scratch each time, so alerts that have been resolved disappear.
        Alerts.Clear();
        foreach (var a in await _stock.AlertsAsync()) Alerts.Add(a);
    }

    /// <summary>Ouvre le module dont le nom de type est donné, avec un argument facultatif.</summary>
    public Task GoAsync(string viewModelName, object? parameter = null)
    {
        // The name is resolved inside this namespace of the assembly; an unknown name shows a
        // warning toast instead of failing.
        var type = typeof(ShellViewModel).Assembly.GetType("BellaNo.Desktop.ViewModels." + viewModelName);
        if (type is null)
        {
            Toasts.Warning("Ce module n'est pas disponible.");
            return Task.CompletedTask;
        }
        _pendingParameter = parameter is ProductKind ? parameter : null;
        return _navigator.NavigateAsync(type, parameter);
    }

    [RelayCommand]
    private Task NavigateAsync(NavEntry entry) => GoAsync(entry.ViewModel, entry.Parameter);

    [RelayCommand]
    private Task NewSaleAsync() => GoAsync("PosViewModel");

    [RelayCommand]
    private Task SearchAsync()
    {
        // The box is emptied even when the query is blank, and a non-empty query reaches the
        // products module as a string parameter.
        var query = SearchText.Trim();
        SearchText = "";
        // La requête est transmise au module des produits.
        return query.Length == 0 ? Task.CompletedTask : GoAsync("ProductsViewModel", query);
    }

    [RelayCommand]
    private async Task ToggleAlertsAsync()
    {
        // The alerts are fetched only when the panel opens, so closing it makes no query.
        if (!AlertsOpen) await RefreshAlertsAsync();
        AlertsOpen = !AlertsOpen;
    }

    [RelayCommand]
    private Task OpenAlertAsync(StockAlert alert)
    {
        // The panel closes, then the stock module opens with the product name as its parameter.
        AlertsOpen = false;
        return GoAsync("StockViewModel", alert.Product.Name);
    }

    [RelayCommand]
    private void About()
    {
        // The licence line appears only when licence data exists; the version shows three
        // components, for example 1.4.2.
        var license = _license.Current?.Data;
        Dialogs.Alert(
            "À propos de BellaNo",
            $"BellaNo — Caisse & Gestion pour boutiques de téléphones\n" +
            $"Version {typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3)}\n\n" +
            (license is null ? "" : $"Licence : {license.ShopName} ({license.OwnerName})\nValide depuis le {license.StartDate:dd/MM/yyyy}, {license.ExpiryLabel}\n") +
            $"Code PC : {_license.MachineCode}");
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Nothing happens if the user declines; otherwise MainViewModel puts any open sale on
        // hold, logs out and shows the login screen.
        if (!Dialogs.Confirm("Déconnexion", $"Fermer la session de {UserName} ?", "Se déconnecter")) return;
        await _main.ShowLoginAsync();
    }
}
