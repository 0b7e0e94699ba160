/*
 * Drives the repairs screen: it lists repair dossiers matching the search text and a status
 * filter, keeps one row selected, and loads that dossier's full record into Detail, whose computed
 * flags decide which actions apply. Changing the search or the filter starts a reload, and
 * changing the selection loads the detail. Each action command calls the repair service through
 * RunAsync and, on success, reloads the list through AfterChangeAsync while keeping the same
 * dossier selected. Creating and delivering a dossier end by printing documents through the
 * receipt printer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BellaNo.Desktop.ViewModels;

[RequiresPermission(Permission.Repairs)]
public sealed partial class RepairsViewModel : ViewModelBase, INavigable
{
    private readonly RepairService _repairs;
    private readonly ReceiptPrinter _printer;
    private readonly UserSession _session;
    /// <summary>
    /// Incremented at the start of every reload; a reload whose number no longer matches drops its
    /// results, so a slower, older search cannot overwrite a newer one.
    /// </summary>
    private int _seq;

    public RepairsViewModel(RepairService repairs, ReceiptPrinter printer, UserSession session)
    {
        _repairs = repairs;
        _printer = printer;
        _session = session;
    }

    public ObservableCollection<RepairRow> Items { get; } = new();
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusFilter = "Open";
    [ObservableProperty] private RepairRow? _selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanPay), nameof(CanDeliver),
        nameof(DetailStatus), nameof(HasDetail))]
    private Repair? _detail;

    public bool HasDetail => Detail is not null;
    /// <summary>
    /// Editing is allowed only while the dossier is open and nothing has been paid yet; any
    /// recorded payment locks parts and labor.
    /// </summary>
    public bool CanEdit => Detail is { IsClosed: false, AmountPaid: 0m };
    /// <summary>
    /// Pay needs a positive balance and Deliver a balance of zero or less, both on a Ready dossier,
    /// so the two flags are never true together.
    /// </summary>
    public bool CanPay => Detail is { Status: RepairStatus.Ready, Balance: > 0m };
    public bool CanDeliver => Detail is { Status: RepairStatus.Ready, Balance: <= 0m };
    public bool IsOpenDetail => Detail is not null && !Detail.IsClosed;
    public string DetailStatus => Detail is null ? "" : RepairLabels.Status(Detail.Status);
    public bool ShowCost => _session.Has(Permission.CostPrices);

    public async Task OnNavigatedToAsync(object? parameter)
    {
        // If the text differs from the current one, the setter already starts a Refresh; the
        // explicit reload below bumps the sequence, so that earlier pass discards its results.
        if (parameter is string text)
        {
            SearchText = text;
        }
        await ReloadAsync();
    }

    /// <summary>
    /// Declared async void because the property-change hooks cannot await it; only
    /// BusinessException is caught and shown as a toast.
    /// </summary>
    private async void Refresh()
    {
        try { await ReloadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
    }

    private async Task ReloadAsync(int? keep = null)
    {
        var seq = ++_seq;
        // "Done" maps to Ready. Any other unmapped value, including "Open", passes a null status,
        // and openOnly is true only for "Open".
        RepairStatus? status = StatusFilter switch
        {
            "Done" => RepairStatus.Ready,
            "Delivered" => RepairStatus.Delivered,
            "Cancelled" => RepairStatus.Cancelled,
            _ => null,
        };
        var found = await _repairs.SearchAsync(SearchText, status, openOnly: StatusFilter == "Open");
        if (seq != _seq) return;
        // An explicit id wins over the current selection; it is read after the await, so it
        // reflects the selection at completion time.
        var wanted = keep ?? Selected?.Repair.Id;

        Items.Clear();
        foreach (var r in found)
        {
            Items.Add(new RepairRow(r));
        }
        // Falls back to the first row when the wanted dossier is no longer in the results, for
        // example after a filter change.
        Selected = Items.FirstOrDefault(r => r.Repair.Id == wanted) ?? Items.FirstOrDefault();
        if (Selected is null)
        {
            Detail = null;
        }
        else if (Selected.Repair.Id == wanted)
        {
            await LoadDetailAsync(wanted);
        }
    }

    private async Task LoadDetailAsync(int? id)
    {
        // A null id, for example a cleared selection, empties the detail pane.
        if (id is null)
        {
            Detail = null;
            return;
        }
        try
        {
            Detail = await _repairs.GetAsync(id.Value);
        }
        catch (BusinessException ex)
        {
            // On a service error the previous Detail stays in place.
            Toasts.Error(ex.Message);
        }
    }

    partial void OnSearchTextChanged(string value) => Refresh();
    partial void OnStatusFilterChanged(string value) => Refresh();
    /// <summary>
    /// Fire-and-forget; LoadDetailAsync handles its own BusinessException.
    /// </summary>
    partial void OnSelectedChanged(RepairRow? value) => _ = LoadDetailAsync(value?.Repair.Id);

    /// <summary>
    /// IsOpenDetail is not in the NotifyPropertyChangedFor list, so it is raised here.
    /// </summary>
    partial void OnDetailChanged(Repair? value) => OnPropertyChanged(nameof(IsOpenDetail));

    private async Task AfterChangeAsync() => await ReloadAsync(Detail?.Id);

    // --- dossier ---

    [RelayCommand]
    private async Task NewAsync()
    {
        var vm = App.Services.GetRequiredService<RepairEditorViewModel>();
        vm.Load(null);
        // Stops unless the dialog was confirmed and the editor exposes the saved repair.
        if (Dialogs.Show(vm) != true || vm.Saved is not { } created) return;

        // Switching to "Open" may start its own Refresh; the reload below bumps the sequence, so
        // only its results remain and the new dossier is selected.
        StatusFilter = "Open";
        await RunAsync(() => ReloadAsync(created.Id));
        if (Dialogs.Confirm("Dossier enregistré", $"Numéro de suivi : {created.Number}\n\nImprimer le bon de dépôt et l'étiquette de l'appareil ?",
                "Imprimer", danger: false))
        {
            await _printer.PrintSummaryAsync("BON DE DÉPÔT — RÉPARATION", RepairDocuments.Deposit(created), preview: true);
            await PrintDeviceLabelAsync(created);
        }
    }

    [RelayCommand]
    private void Edit()
    {
        // Closed dossiers are ignored.
        if (Detail is not { IsClosed: false } d) return;
        var vm = App.Services.GetRequiredService<RepairEditorViewModel>();
        vm.Load(d);
        if (Dialogs.Show(vm) == true)
        {
            // Edit is synchronous, so the reload runs without being awaited.
            _ = RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task SetStatusAsync(string status)
    {
        // The command parameter is parsed as a RepairStatus name; unknown names do nothing.
        if (Detail is not { } d || !Enum.TryParse<RepairStatus>(status, out var target)) return;
        // Marking a dossier Ready with a total of zero or less needs an extra confirmation.
        if (target == RepairStatus.Ready && d.Total <= 0m
            && !Dialogs.Confirm("Montant non renseigné", "Aucun montant (main-d'œuvre ou pièces) n'est saisi. Marquer quand même comme terminé ?",
                "Terminer", danger: false))
            return;
        // RunAsync reports success as a bool; the list is reloaded only when the status change
        // went through.
        if (await RunAsync(() => _repairs.SetStatusAsync(d.Id, target), $"Statut : {RepairLabels.Status(target)}."))
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task AddPartAsync()
    {
        if (Detail is not { } d || !CanEdit) return;
        var vm = App.Services.GetRequiredService<RepairPartPickerViewModel>();
        // The picker's data must load before the dialog opens; a failed load ends the command.
        if (!await RunAsync(vm.LoadAsync)) return;
        if (Dialogs.Show(vm) != true || vm.Picked is not { } product) return;
        if (await RunAsync(() => _repairs.AddPartAsync(d.Id, product.Id, vm.Quantity), "Pièce ajoutée (stock mis à jour)."))
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task RemovePartAsync(RepairPart? part)
    {
        if (Detail is not { } d || part is null || !CanEdit) return;
        if (!Dialogs.Confirm("Retirer la pièce", $"Retirer « {part.ProductName} » ? Elle sera remise en stock.",
                "Retirer", danger: true)) return;
        if (await RunAsync(() => _repairs.RemovePartAsync(d.Id, part.Id), "Pièce retirée et remise en stock."))
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task SetLaborAsync()
    {
        if (Detail is not { } d || !CanEdit) return;
        // Prefilled with the current labor cost; null means the prompt was cancelled.
        var amount = Dialogs.PromptNumber("Main-d'œuvre", $"Coût de la main-d'œuvre pour {d.Number}.", "Montant (DA)",
            d.LaborCost);
        if (amount is null) return;
        if (await RunAsync(() => _repairs.SetLaborAsync(d.Id, amount.Value), "Main-d'œuvre enregistrée."))
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task PayAsync()
    {
        if (Detail is not { } d || !CanPay) return;
        var vm = App.Services.GetRequiredService<RepairPaymentViewModel>();
        if (!await RunAsync(() => vm.LoadAsync(d))) return;
        if (Dialogs.Show(vm) == true)
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task DeliverAsync()
    {
        if (Detail is not { } d || !CanDeliver) return;
        if (!Dialogs.Confirm("Livrer l'appareil", $"Remettre l'appareil {d.Brand} {d.Model} à {d.CustomerName} et archiver le dossier {d.Number} ?",
                "Livrer", danger: false)) return;
        // Stops unless delivery succeeded.
        if (!await RunAsync(() => _repairs.DeliverAsync(d.Id), "Appareil livré, dossier archivé.")) return;
        await RunAsync(AfterChangeAsync);
        // The dossier is fetched again so that the final ticket reflects the delivered state; this
        // call is outside RunAsync, so its errors are not handled here.
        if (await _repairs.GetAsync(d.Id) is { } done)
        {
            await _printer.PrintSummaryAsync("TICKET DE RÉPARATION", RepairDocuments.Final(done), preview: true);
        }
    }

    [RelayCommand]
    private async Task CancelRepairAsync()
    {
        if (Detail is not { IsClosed: false } d) return;
        var reason = Dialogs.Prompt("Annuler la réparation", $"Annuler le dossier {d.Number} ? " +
            "Les pièces utilisées seront remises en stock.", "Motif *");
        // Null means the prompt was cancelled, and nothing is changed.
        if (reason is null) return;
        if (await RunAsync(() => _repairs.CancelAsync(d.Id, reason), "Réparation annulée."))
        {
            await RunAsync(AfterChangeAsync);
        }
    }

    [RelayCommand]
    private async Task PrintAsync(string document)
    {
        if (Detail is not { } d) return;
        // "Label" prints the device label and "Final" the repair ticket; any other value prints
        // the deposit slip.
        if (document == "Label")
        {
            await PrintDeviceLabelAsync(d);
            return;
        }
        var (title, rows) = document == "Final"
            ? ("TICKET DE RÉPARATION", RepairDocuments.Final(d))
            : ("BON DE DÉPÔT — RÉPARATION", RepairDocuments.Deposit(d));
        await _printer.PrintSummaryAsync(title, rows, preview: true);
    }

    private Task<bool> PrintDeviceLabelAsync(Repair r)
    {
        // Drops the first row of the label data and keeps only the values; the dossier number is
        // passed separately, with one copy.
        var lines = RepairDocuments.DeviceLabel(r).Skip(1).Select(x => x.Value).ToList();
        return _printer.PrintLabelAsync("Étiquette " + r.Number, lines, r.Number, copies: 1);
    }
}
