/*
 * Backs the dialog that closes the cash drawer. Init loads the expected cash and currency, and
 * properties derived from the typed counted text give the difference and its label. Confirm checks
 * the count, asks for confirmation, then closes through the cash service, keeps the returned
 * summary in Closed and closes the dialog with true.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class CashCloseViewModel(CashService cash) : DialogViewModelBase
{
    [ObservableProperty] private decimal _expected;
    [ObservableProperty] private string _currency = "DA";
    /// <summary>
    /// The derived properties are computed from CountedText, so each must be listed here to refresh
    /// when the text changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference), nameof(HasCounted), nameof(IsShort),
        nameof(IsOver), nameof(DifferenceLabel))]
    private string _countedText = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _printReport = true;
    [ObservableProperty] private bool _exportPdf;
    [ObservableProperty] private string? _error;

    public override string Title => "Clôturer la caisse";
    public override double DialogWidth => 560;
    public CashSummary? Closed { get; private set; }

    /// <summary>
    /// Unparsable or negative text gives null, so "-5" leaves HasCounted false.
    /// </summary>
    private decimal? Counted => ImportService.TryParseDecimal(CountedText, out var v) && v >= 0 ? v : null;
    public decimal? Difference => Counted is { } c ? c - Expected : null;
    public bool HasCounted => Counted is not null;
    public bool IsShort => Difference is < 0;
    public bool IsOver => Difference is > 0;

    /// <summary>
    /// For example, expected 1000 and counted 950 gives -50, so IsShort is true and the label reads
    /// "Manquant".
    /// </summary>
    public string DifferenceLabel => Difference switch
    {
        null => "Saisissez le montant compté",
        0 => "Caisse juste",
        < 0 => "Manquant",
        _ => "Excédent"
    };

    public void Init(CashSummary summary, string currency)
    {
        // Without Init, Expected stays 0 and every difference equals the counted amount.
        Expected = summary.ExpectedCash;
        Currency = currency;
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (Counted is not { } counted) { Error = "Montant compté invalide."; return; }
        if (!Dialogs.Confirm("Clôturer la caisse",
                $"Montant théorique : {Money.Format(Expected, Currency)}\n" +
                $"Montant compté : {Money.Format(counted, Currency)}\n" +
                $"Écart : {Money.Format(counted - Expected, Currency)}\n\n" +
                "La clôture est définitive. Continuer ?", "Clôturer", danger: false)) return;
        // A business error keeps the dialog open, leaves Closed unchanged and shows the message.
        try { Closed = await cash.CloseAsync(counted, Notes); }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Close(true);
    });

    [RelayCommand] private void Cancel() => Close(false);
}
