/*
 * Backs a dialog that shows one sale and its returns, with commands to reprint a duplicate
 * receipt, cancel the sale or record a return. LoadAsync must run first: it stores the sale id
 * every command uses and loads the sale, throwing a BusinessException if it is not found, and its
 * returns in creation order. After a successful cancellation or return, Changed is set and the
 * sale is reloaded.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Détail d'une vente : reçu, duplicata, retour d'articles, annulation de vente.</summary>
public sealed partial class SaleDetailViewModel : DialogViewModelBase
{
    private readonly SaleService _sales;
    private readonly SettingsService _settings;
    private readonly ReceiptPrinter _printer;
    private readonly UserSession _session;
    /// <summary>
    /// Set by LoadAsync; commands read this id rather than Sale.
    /// </summary>
    private int _saleId;

    public SaleDetailViewModel(SaleService sales, SettingsService settings, ReceiptPrinter printer, UserSession session)
    {
        _sales = sales;
        _settings = settings;
        _printer = printer;
        _session = session;
    }

    public override string Title => $"Vente {Sale?.Number}";
    public override double DialogWidth => 860;

    public ObservableCollection<SaleReturn> Returns { get; } = new();
    public bool Changed { get; private set; }

    /// <summary>
    /// Setting Sale notifies IsCompleted, CanCancel and CanReturn because all three are computed
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompleted), nameof(CanCancel), nameof(CanReturn))]
    private Sale? _sale;

    public bool IsCompleted => Sale?.Status == SaleStatus.Completed;
    public bool CanReprint => _session.Has(Permission.Sales);
    public bool CanCancel => IsCompleted && _session.Has(Permission.ReturnRefund);
    /// <summary>
    /// Sale! holds because IsCompleted is false for a null Sale and &amp;&amp; stops there; a line
    /// with 3 sold and 3 returned leaves nothing to return.
    /// </summary>
    public bool CanReturn => IsCompleted && _session.Has(Permission.ReturnRefund) && Sale!.Lines.Any(l => l.Quantity > l.ReturnedQuantity);

    public async Task LoadAsync(int saleId)
    {
        _saleId = saleId;
        Sale = await _sales.GetAsync(saleId) ?? throw new BusinessException("Vente introuvable.");
        Returns.Clear();
        foreach (var r in (await _sales.ReturnsForSaleAsync(saleId)).OrderBy(r => r.CreatedAt)) Returns.Add(r);
        // Title depends on Sale but is not listed in NotifyPropertyChangedFor, so it is raised
        // here.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private Task ReprintAsync() => RunAsync(async () =>
    {
        // The reprint is recorded before printing; the toast appears only when PrintReceiptAsync
        // returns true.
        var sale = await _sales.MarkReprintAsync(_saleId);
        if (await _printer.PrintReceiptAsync(Receipt.From(sale, await _settings.GetAsync(), duplicate: true)))
            Toasts.Success("Duplicata imprimé.");
    });

    [RelayCommand]
    private async Task CancelSaleAsync()
    {
        if (Sale is null) return;
        var reason = Dialogs.Prompt("Annuler la vente",
            $"La vente {Sale.Number} sera conservée avec le statut « Annulée » et les articles réintégrés au stock.",
            "Motif d'annulation *", multiline: true, required: true);
        // A null reason means the prompt was dismissed.
        if (reason is null) return;
        if (!Dialogs.Confirm("Confirmer l'annulation",
                $"Annuler définitivement la vente {Sale.Number} ({Money.Format(Sale.Total, "DA")}) ?\nLe montant restant sera remboursé.",
                "Annuler la vente", danger: true)) return;
        if (await RunAsync(() => _sales.CancelAsync(_saleId, reason), "Vente annulée."))
        {
            Changed = true;
            await RunAsync(() => LoadAsync(_saleId));
        }
    }

    [RelayCommand]
    private async Task ReturnAsync()
    {
        if (Sale is null) return;
        // Each return dialog gets a fresh ReturnViewModel from the service container.
        var dialog = App.Services.GetRequiredService<ReturnViewModel>();
        dialog.Load(Sale);
        if (Dialogs.Show(dialog) == true)
        {
            Changed = true;
            await RunAsync(() => LoadAsync(_saleId));
        }
    }

    [RelayCommand]
    private void CloseDialog() => Close(Changed);
}
