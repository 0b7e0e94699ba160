/*
 * Dialog view model that takes a payment on a repair, either a deposit or the remaining balance.
 * LoadAsync stores the repair, prefills the amount with its balance and fills the payment method
 * list. SaveAsync checks the method and the amount text, records the payment through
 * RepairService, then shows a toast and closes with true. Validation failures and
 * BusinessException leave the dialog open with a message in Error.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Encaissement d'un acompte <b>ou</b> du solde restant d'une réparation.</summary>
public sealed partial class RepairPaymentViewModel : DialogViewModelBase
{
    private readonly RepairService _repairs;
    private readonly SaleService _sales;
    /// <summary>
    /// Set by LoadAsync; while it is null, SaveAsync stops with the missing payment method message.
    /// </summary>
    private Repair? _repair;

    [ObservableProperty] private PaymentMethod? _method;
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private decimal _balance;
    [ObservableProperty] private string? _error;

    public RepairPaymentViewModel(RepairService repairs, SaleService sales)
    {
        _repairs = repairs;
        _sales = sales;
    }

    public override string Title => "Encaisser la réparation";
    public ObservableCollection<PaymentMethod> Methods { get; } = new();

    public async Task LoadAsync(Repair r)
    {
        _repair = r;
        Balance = r.Balance;
        // "0.##" drops trailing zeros: a balance of 1500.50 shows as 1500.5 and 1500.00 as 1500.
        AmountText = r.Balance.ToString("0.##");
        foreach (var m in await _sales.PaymentMethodsAsync()) Methods.Add(m);
        // Null when the service returns no methods, which SaveAsync then reports as an error.
        Method = Methods.FirstOrDefault();
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        if (_repair == null || Method == null)
        {
            Error = "Choisissez un mode de paiement.";
            return;
        }
        if (!ImportService.TryParseDecimal(AmountText, out var amount))
        {
            Error = "Montant invalide.";
            return;
        }
        try
        {
            await _repairs.AddPaymentAsync(_repair.Id, amount, Method.Id);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }
        // Uses the Balance loaded with the repair: with Balance 5000 and amount 2000 the toast
        // reports 3000 DA remaining, while any amount of 5000 or more reports the repair as
        // settled.
        Toasts.Success(amount >= Balance
            ? "Réparation soldée."
            : $"Acompte encaissé. Reste : {Money.Format(Balance - amount, "DA")}.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
