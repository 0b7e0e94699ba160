/*
 * Lists sales for a chosen period, search text and, for the owner only, an employee. It also keeps
 * the total of completed sales and the period label. Changing the period kind or the employee
 * reloads the list, and so do the custom dates when the period is custom. On navigation the
 * owner's employee list is filled once before the load. Opening a sale shows its detail dialog and
 * reloads afterwards if the sale reports changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>
/// A null Id means no employee filter, as with the first entry that covers all employees.
/// </summary>
public sealed record EmployeeFilter(int? Id, string Name);

// L'historique des ventes (élément 3). Seul le propriétaire choisit l'employé :
// un employé n'a même pas la liste déroulante de sélection (02.0033).
[RequiresPermission(Permission.Sales)]
public sealed partial class HistoryViewModel : ViewModelBase, INavigable
{
    private readonly SaleService sales;
    private readonly AuthService auth;
    private readonly UserSession session;

    public HistoryViewModel(SaleService sales, AuthService auth, UserSession session)
    {
        this.sales = sales;
        this.auth = auth;
        this.session = session;
    }

    public ObservableCollection<Sale> Sales { get; } = [];

    public ObservableCollection<EmployeeFilter> Employees { get; } = [];

    [ObservableProperty] private PeriodKind kind;
    [ObservableProperty] private DateTime? customFrom = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? customTo = DateTime.Today;
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private EmployeeFilter? employee;
    [ObservableProperty] private Sale? selectedSale;
    [ObservableProperty] private decimal total;
    [ObservableProperty] private string periodLabel = "";

    public bool IsCustom => Kind == PeriodKind.Custom;

    public bool IsOwner => session.Current?.IsOwner == true;

    partial void OnKindChanged(PeriodKind value)
    {
        // IsCustom is derived from Kind, so it has to be announced by hand before the reload
        // starts.
        OnPropertyChanged(nameof(IsCustom));
        _ = LoadAsync();
    }

    partial void OnCustomFromChanged(DateTime? value)
    {
        // Date edits only reload while the custom period is selected.
        if (IsCustom)
            _ = LoadAsync();
    }

    partial void OnCustomToChanged(DateTime? value)
    {
        if (IsCustom)
            _ = LoadAsync();
    }

    partial void OnEmployeeChanged(EmployeeFilter? value)
    {
        _ = LoadAsync();
    }

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // The list is filled only once, so later navigations keep the current selection.
        if (IsOwner && Employees.Count == 0)
        {
            Employees.Add(new EmployeeFilter(null, "Tous les employés"));
            foreach (var user in await auth.ListUsersAsync())
                Employees.Add(new EmployeeFilter(user.Id, user.DisplayName));

            // Setting the backing field skips OnEmployeeChanged, so no extra load starts before
            // the one below; the change is then announced by hand.
            employee = Employees[0];
            OnPropertyChanged(nameof(Employee));
        }

        await LoadAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // Reversed custom dates raise an error through RunAsync instead of searching; a missing
        // date skips this check.
        if (IsCustom && CustomFrom is not null && CustomTo is not null && CustomFrom > CustomTo)
            throw new BusinessException("La date de début doit précéder la date de fin.");

        var period = ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo);

        // Seul le propriétaire filtre par employé : pour un employé,
        // rien ne dépend de ce que contient la liste déroulante.
        var found = await sales.SearchAsync(
            period.From,
            period.To,
            SearchText,
            IsOwner ? Employee?.Id : null);

        // The bound collection is refilled in place rather than replaced.
        Sales.Clear();
        foreach (var sale in found)
            Sales.Add(sale);

        // Le total ne compte que les ventes conclues (01.0035).
        Total = found.Where(s => s.Status == SaleStatus.Completed).Sum(s => s.Total);
        PeriodLabel = period.Label;
    });

    [RelayCommand]
    private async Task OpenAsync(Sale? sale)
    {
        if (sale is null)
            return;

        // Each opening resolves its own detail view model; if RunAsync reports a failed load, no
        // dialog is shown.
        var vm = App.Services.GetRequiredService<SaleDetailViewModel>();
        if (!await RunAsync(() => vm.LoadAsync(sale.Id)))
            return;

        Dialogs.Show(vm);

        // Modifier une vente peut la supprimer ou changer son contenu.
        if (vm.Changed)
            await LoadAsync();
    }
}
