/*
 * Three dialog view models for a sale workflow: taking payment of a total, listing held tickets to
 * resume or delete, and previewing a document before printing. Each one ends by calling Close with
 * true for the accepting action and false for Cancel, so callers read their chosen values after
 * the dialog closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class PaymentViewModel : DialogViewModelBase
{
    public PaymentViewModel(decimal total, IReadOnlyList<PaymentMethod> methods, string currency)
    {
        Total = total;
        Currency = currency;
        Methods = methods;
        _selectedMethod = methods.FirstOrDefault();
        _amountText = total.ToString("0.##");
        // Quick amounts are the exact total plus the total rounded up to the next 100, 500, 1000
        // and 2000; 1234 gives 1234, 1300, 1500, 2000, 2000, and Distinct leaves four.
        QuickAmounts = new[]
        {
            total,
            Math.Ceiling(total / 100m) * 100m,
            Math.Ceiling(total / 500m) * 500m,
            Math.Ceiling(total / 1000m) * 1000m,
            Math.Ceiling(total / 2000m) * 2000m
        }.Where(a => a >= total).Distinct().Take(5).ToList();
    }

    public override string Title => "Encaissement";
    public override double DialogWidth => 560;
    public decimal Total { get; }
    public string Currency { get; }
    public IReadOnlyList<PaymentMethod> Methods { get; }
    public IReadOnlyList<decimal> QuickAmounts { get; }

    /// <summary>
    /// Computed properties below depend on these fields, so each is listed for notification; a new
    /// derived property needs the same listing or the view shows stale values.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCash))][NotifyPropertyChangedFor(nameof(Change))][NotifyPropertyChangedFor(nameof(Received))][NotifyPropertyChangedFor(nameof(IsInsufficient))] private PaymentMethod? _selectedMethod;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Change))][NotifyPropertyChangedFor(nameof(Received))][NotifyPropertyChangedFor(nameof(IsInsufficient))] private string _amountText;
    [ObservableProperty] private string? _error;

    public bool IsCash => SelectedMethod?.Kind == PaymentKind.Cash;
    /// <summary>
    /// Only cash uses the typed amount, while any other method counts as receiving exactly Total;
    /// unparseable text counts as 0, so Confirm rejects it whenever Total is positive.
    /// </summary>
    public decimal Received => IsCash ? (ImportService.TryParseDecimal(AmountText, out var v) ? v : 0) : Total;
    /// <summary>
    /// Clamped at zero so a short cash payment shows no negative change; IsInsufficient flags that
    /// case.
    /// </summary>
    public decimal Change => Math.Max(0, Received - Total);
    public bool IsInsufficient => IsCash && Received < Total;

    [RelayCommand] private void SetMethod(PaymentMethod m) => SelectedMethod = m;
    [RelayCommand] private void SetAmount(decimal amount) => AmountText = amount.ToString("0.##");

    [RelayCommand]
    private void Confirm()
    {
        // Failed checks set Error and keep the dialog open.
        if (SelectedMethod is null) { Error = "Choisissez un mode de paiement."; return; }
        if (IsCash && Received < Total) { Error = "Le montant reçu est inférieur au total."; return; }
        Close(true);
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    [ObservableProperty] private bool _printTicket = true;
}

public sealed partial class HeldSalesViewModel : DialogViewModelBase
{
    public HeldSalesViewModel(SaleService sales) { _sales = sales; Items = new(); }
    public override string Title => "Tickets en attente";
    public override double DialogWidth => 620;
    public ObservableCollection<Sale> Items { get; }
    /// <summary>
    /// Set just before Close(true), so it stays null when the dialog is cancelled.
    /// </summary>
    public int? ResumeId { get; private set; }

    private SaleService _sales;

    /// <summary>
    /// Clears before refilling, so repeated calls don't duplicate rows; Items is empty until this
    /// runs.
    /// </summary>
    public async Task LoadAsync()
    {
        Items.Clear();
        foreach (var s in await _sales.HeldAsync()) Items.Add(s);
    }

    [RelayCommand]
    private void Resume(Sale sale) { ResumeId = sale.Id; Close(true); }

    [RelayCommand]
    private async Task DeleteAsync(Sale sale)
    {
        if (!Dialogs.Confirm("Supprimer le ticket", "Supprimer définitivement ce ticket en attente ? (aucune vente n'a été enregistrée)", "Supprimer", danger: true)) return;
        // The row leaves Items only after the delete call returns, so it stays listed if that call
        // throws.
        await RunAsync(async () => { await _sales.DeleteHeldAsync(sale.Id); Items.Remove(sale); });
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}

public sealed partial class PrintPreviewViewModel : DialogViewModelBase
{
    public PrintPreviewViewModel(FrameworkElement document, string title) { Document = document; _title = title; }
    public override string Title => "Aperçu — " + _title;
    /// <summary>
    /// Document width plus 120, kept within 420–860: a 300-wide ticket gives 420, 500 gives 620,
    /// 900 gives 860.
    /// </summary>
    public override double DialogWidth => Math.Max(420, Math.Min(Document.Width + 120, 860));
    public FrameworkElement Document { get; }
    private string _title;

    /// <summary>
    /// Only closes with true; no printing happens in this class.
    /// </summary>
    [RelayCommand] private void Print() => Close(true);
    [RelayCommand] private void Cancel() => Close(false);
}
