/*
 * Drives the cash register screen. On navigation it loads the shop currency, the open session's
 * summary and expenses, and the closed sessions among the 60 fetched from the cash service.
 * Commands open a session with a parsed opening float, record an expense from two prompts, and
 * close the register through a separate dialog view model after reloading the figures. Commands
 * wrap service calls in RunAsync, and those that change data reload afterwards so Summary,
 * Expenses and History stay in step. ReportRows builds one label/value list that both printing and
 * PDF export reuse, for the current session or a past one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BellaNo.Desktop.ViewModels;

[RequiresPermission(Permission.Cash)]
public sealed partial class CashRegisterViewModel : ViewModelBase, INavigable
{
    private readonly CashService cash;
    private readonly ReceiptPrinter printer;
    private readonly SettingsService settings;

    /// <summary>
    /// A null summary means no session is open, so changes here also raise IsOpen.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen))]
    private CashSummary? _summary;

    [ObservableProperty] private string _openingFloatText;
    [ObservableProperty] private string _currency;

    public CashRegisterViewModel(CashService cash, ReceiptPrinter printer, SettingsService settings)
    {
        this.cash = cash;
        this.printer = printer;
        this.settings = settings;
        Expenses = [];
        History = [];
        _openingFloatText = "";
        _currency = "DA";
    }

    public ObservableCollection<CashExpense> Expenses { get; }

    /// <summary>Sessions passées avec leur écart.</summary>
    public ObservableCollection<HistoryRow> History { get; }

    public bool IsOpen => Summary is not null;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    private async Task LoadAsync()
    {
        // The currency is re-read on every load, so amounts and prompts follow the current
        // settings.
        Currency = (await settings.GetAsync()).Currency;
        var open = await cash.CurrentAsync();
        // With no open session, Summary becomes null, which clears IsOpen and leaves Expenses
        // empty below.
        Summary = open is null ? null : await cash.SummaryAsync(open.Id);

        Expenses.Clear();
        // Expenses are listed newest first.
        if (Summary is not null)
            foreach (var e in Summary.Session.ExpensesList.OrderByDescending(e => e.CreatedAt))
                Expenses.Add(e);

        History.Clear();
        // The still-open session is filtered out, so History can hold fewer than 60 rows.
        var sessions = await cash.HistoryAsync(60);
        foreach (var s in sessions.Where(s => !s.IsOpen))
            History.Add(new HistoryRow(s));
    }

    [RelayCommand] private Task RefreshAsync() => RunAsync(LoadAsync);

    [RelayCommand]
    private Task OpenAsync() => RunAsync(async () =>
    {
        // Blank input counts as a zero float, so "" becomes "0" and parses to 0. Unparsable text
        // throws before any session is opened.
        if (!ImportService.TryParseDecimal(string.IsNullOrWhiteSpace(OpeningFloatText) ? "0" : OpeningFloatText, out var float0))
            throw new BusinessException("Fonds initial invalide.");
        await cash.OpenAsync(float0);
        // The field is cleared only after OpenAsync returns without throwing.
        OpeningFloatText = "";
        await LoadAsync();
    }, "Caisse ouverte.");

    [RelayCommand]
    private async Task AddExpenseAsync()
    {
        var amount = Dialogs.PromptNumber("Nouvelle dépense", "Montant sorti de la caisse.",
            $"Montant ({Currency})");
        // A null amount or reason means the prompt was cancelled, and nothing is recorded.
        if (amount is null) return;
        var reason = Dialogs.Prompt("Nouvelle dépense", "Motif de la dépense.", "Motif",
            "", required: true);
        if (reason is null) return;

        await RunAsync(async () =>
        {
            await cash.AddExpenseAsync(amount.Value, reason);
            await LoadAsync();
        }, "Dépense enregistrée.");
    }

    [RelayCommand]
    private async Task CloseRegisterAsync()
    {
        if (Summary is null) return;
        // Toujours un chiffre frais avant de compter (d'autres postes ont pu vendre entre-temps).
        if (!await RunAsync(LoadAsync) || Summary is null) return;

        var vm = App.Services.GetRequiredService<CashCloseViewModel>();
        vm.Init(Summary, Currency);
        // The close counts as done only when the dialog returns true and produced a closed
        // summary.
        if (Dialogs.Show(vm) != true || vm.Closed is null) return;

        Toasts.Success("Caisse clôturée.");
        await RunAsync(LoadAsync);
        // Printing and export use the summary returned by the dialog, because the reload above
        // leaves Summary null.
        if (vm.PrintReport) await PrintAsync(vm.Closed);
        if (vm.ExportPdf) await RunAsync(() => ExportAsync(vm.Closed));
    }

    [RelayCommand]
    private async Task ReprintAsync(CashSession session)
    {
        CashSummary? s = null;
        // The fetched summary is captured through the lambda and printed only when the fetch
        // succeeded.
        if (await RunAsync(async () => s = await cash.SummaryAsync(session.Id)) && s is not null)
            await PrintAsync(s);
    }

    [RelayCommand]
    private Task ExportSessionAsync(CashSession session) => RunAsync(async () =>
    {
        var s = await cash.SummaryAsync(session.Id);
        await ExportAsync(s);
    });

    private async Task PrintAsync(CashSummary s)
    {
        if (await printer.PrintSummaryAsync("RAPPORT DE CLÔTURE", ReportRows(s, Currency), false))
            Toasts.Success("Rapport envoyé à l'imprimante.");
    }

    private async Task ExportAsync(CashSummary s)
    {
        var path = Dialogs.SaveFile("PDF (*.pdf)|*.pdf", $"cloture_caisse_{s.Session.OpenedAt:yyyyMMdd_HHmm}.pdf");
        if (path is null) return;

        var shop = (await settings.GetAsync()).ShopName;
        var rows = ReportRows(s, Currency);
        var expenses = new ExportService.Section("Dépenses",
            ["Date", "Motif", "Montant"],
            s.Session.ExpensesList.OrderBy(e => e.CreatedAt)
                .Select(e => (IReadOnlyList<object>)[e.CreatedAt.ToString("dd/MM/yyyy HH:mm"), e.Reason,
                    Money.Format(e.Amount, Currency)]).ToList());

        // The file dialog and the settings read run before this point, and only PDF generation
        // runs on the thread pool.
        await Task.Run(() => ExportService.ToPdf(path, shop, "Rapport de clôture de caisse", rows, [expenses]));
        Toasts.Success("Rapport PDF exporté.");
    }

    /// <summary>Lignes partagées écran / impression / PDF — un seul rendu du rapport.</summary>
    public static List<(string Label, string Value)> ReportRows(CashSummary s, string currency)
    {
        var session = s.Session;
        string M(decimal v) => Money.Format(v, currency);
        var rows = new List<(string, string)>
        {
            ("Ouverture", $"{session.OpenedAt:dd/MM/yyyy HH:mm}"),
            ("Ouverte par", session.OpenedBy?.DisplayName ?? "—"),
        };
        // Close date and closing user appear only for a closed session, so a report on an open one
        // skips them.
        if (session.ClosedAt is { } c)
        {
            rows.Add(("Clôture", $"{c:dd/MM/yyyy HH:mm}"));
            rows.Add(("Clôturée par", session.ClosedBy?.DisplayName ?? "—"));
        }
        // Refunds and expenses are shown as formatted amounts with a "-" put in front.
        rows.AddRange(
        [
            ("Nombre de ventes", s.SaleCount.ToString()),
            ("Fonds initial", M(session.OpeningFloat)),
            ("Ventes espèces", M(s.CashSales)),
            ("Paiements carte", M(s.CardSales)),
            ("Autres paiements", M(s.OtherSales)),
            ("Remboursements", "-" + M(s.Refunds)),
            ("Dépenses", "-" + M(s.Expenses)),
            ("TOTAL THÉORIQUE", M(s.ExpectedCash)),
        ]);
        if (session.CountedCash is { } counted)
        {
            rows.Add(("Montant compté", M(counted)));
        }
        if (session.Difference is { } d)
        {
            // Only a positive gap gets an explicit "+", and a zero gap has no sign added.
            rows.Add(("ÉCART", (d > 0 ? "+" : "") + M(d)));
        }
        if (!string.IsNullOrWhiteSpace(session.Notes)) { rows.Add(("Notes", session.Notes!)); }
        return rows;
    }

    public sealed record HistoryRow(CashSession Session)
    {
        /// <summary>
        /// Difference is nullable and comparisons with null are false, so a session with no
        /// difference is neither short nor over.
        /// </summary>
        public bool IsShort => Session.Difference < 0;
        public bool IsOver => Session.Difference > 0;
    }
}
