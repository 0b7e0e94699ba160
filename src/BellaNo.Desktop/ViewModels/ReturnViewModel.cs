/*
 * Dialog for returning part of a validated sale. Load must run first: it stores the sale and
 * builds one editable row for each sale line that still has quantity left to return. Confirm then
 * parses every typed quantity and sends the non-zero ones to the sale service as a refund request.
 * It closes the dialog only when the service accepts the request. A bad quantity or a business
 * error keeps the dialog open and shows Error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Une ligne de la vente avec ce qui reste à retourner et la quantité choisie.</summary>
public sealed partial class ReturnLineItem(SaleLine line) : ObservableObject
{
    public SaleLine Line { get; } = line;
    /// <summary>
    /// Sold quantity minus the quantity already returned; for example, 5 sold and 2 returned leaves
    /// 3.
    /// </summary>
    public decimal Remaining => Line.Quantity - Line.ReturnedQuantity;
    /// <summary>
    /// Bound to a text box and parsed only at confirmation. It starts at "0", so lines the user
    /// leaves alone are not sent.
    /// </summary>
    [ObservableProperty] private string _quantityText = "0";
    /// <summary>
    /// Returned items go back into stock unless the user unticks this box.
    /// </summary>
    [ObservableProperty] private bool _restock = true;
}

/// <summary>Retour partiel d'articles d'une vente validée.</summary>
public sealed partial class ReturnViewModel(SaleService sales) : DialogViewModelBase
{
    private Sale? _sale;

    public override string Title => $"Retour sur la vente {_sale?.Number}";
    public override double DialogWidth => 760;

    public ObservableCollection<ReturnLineItem> Lines { get; } = [];

    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private PaymentKind _refundKind = PaymentKind.Cash;
    [ObservableProperty] private string? _error;

    public void Load(Sale sale)
    {
        _sale = sale;
        Lines.Clear();
        // Lines that have already been fully returned are left out.
        foreach (var l in sale.Lines.Where(l => l.Quantity > l.ReturnedQuantity)) Lines.Add(new ReturnLineItem(l));
        // The refund mode defaults to the sale's payment kind, or to cash when the sale has no
        // payment method.
        RefundKind = sale.PaymentMethod?.Kind ?? PaymentKind.Cash;
        // Title depends on the sale number, so the view is told to read it again.
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        Error = null;
        var lines = new List<ReturnRequestLine>();
        foreach (var item in Lines)
        {
            // A value that cannot be parsed, is below 0, or is above the remaining quantity stops
            // the whole confirmation at the first bad line, and nothing is sent.
            if (!ImportService.TryParseDecimal(item.QuantityText, out var q) || q < 0 || q > item.Remaining)
            {
                Error = $"Quantité invalide pour « {item.Line.ProductName} » (0 à {item.Remaining:0.###}).";
                return;
            }
            // Zero quantities are dropped. If every line is zero, the request goes out with an
            // empty list.
            if (q > 0) lines.Add(new ReturnRequestLine(item.Line.Id, q, item.Restock));
        }
        try
        {
            // This dialog always sends a Refund return. The sale service has the final say and may
            // reject the request with a BusinessException.
            await sales.ReturnAsync(new ReturnRequest(_sale!.Id, lines, ReturnType.Refund, Reason, RefundKind));
            Toasts.Success("Retour enregistré.");
            Close(true);
        }
        catch (BusinessException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
