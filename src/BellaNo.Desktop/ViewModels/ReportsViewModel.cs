/*
 * Builds the sales report for a chosen period and reshapes it for the screen and for file export.
 * LoadAsync runs on navigation, on a change of period kind, and on a change of either custom date
 * while Custom is selected. It checks the custom range, asks ReportService for the report and
 * derives the daily chart values and labels from it. A sequence counter lets only the most recent
 * load publish its result. Exports reuse the displayed report, flatten it into summary pairs and
 * tables, and write the file on a worker thread.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Rapports des ventes.</summary>
[RequiresPermission(Permission.Reports)]
public sealed partial class ReportsViewModel : ViewModelBase, INavigable
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly ReportService _reports;
    private readonly SettingsService _settings;
    /// <summary>
    /// Incremented by each load; after its await, a load compares its own number with this field to
    /// tell whether a newer load has started.
    /// </summary>
    private int _seq;

    public ReportsViewModel(ReportService reports, SettingsService settings)
    {
        _reports = reports;
        _settings = settings;
        // The custom range defaults to the last 30 days, up to today.
        _customFrom = DateTime.Today.AddDays(-30);
        _customTo = DateTime.Today;
    }

    [ObservableProperty]
    private PeriodKind _kind = PeriodKind.Month;

    /// <summary>Plage personnalisée.</summary>
    [ObservableProperty] private DateTime? _customFrom;
    [ObservableProperty] private DateTime? _customTo;
    /// <summary>
    /// Computed rather than generated, so the view learns of its change only through the
    /// notification raised in OnKindChanged.
    /// </summary>
    public bool IsCustom => Kind == PeriodKind.Custom;
    [ObservableProperty] private SalesReport? _report;

    /// <summary>Chiffre d'affaires par jour, taillé pour le histogramme.</summary>
    [ObservableProperty] private IReadOnlyList<decimal> _dailyValues = [];
    [ObservableProperty] private IReadOnlyList<string> _dailyLabels = [];


    /// <summary>Le bénéfice n'apparaît qu'à ceux qui ont le droit de le voir.</summary>
    public bool ShowProfit => Report?.GrossProfit is not null;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        // Only a complete, inverted custom range is rejected; a missing bound goes on to
        // ReportPeriod.For as null.
        if (IsCustom && CustomFrom is not null && CustomTo is not null && CustomFrom > CustomTo)
            throw new BusinessException("La date de début doit précéder la date de fin.");
        // A load overtaken by a newer one, after a quick change of period, drops its report.
        var seq = ++_seq;
        var r = await _reports.BuildAsync(ReportPeriod.For(Kind, DateTime.Now, CustomFrom, CustomTo));
        if (seq != _seq) return;
        Report = r;
        DailyValues = r.Daily.Select(d => d.Revenue).ToList();
        // Seven days or fewer get French weekday-and-day labels, and longer periods get day/month,
        // which keeps labels short.
        var fmt = r.Daily.Count <= 7 ? "ddd dd" : "dd/MM";
        DailyLabels = r.Daily.Select(d => d.Day.ToString(fmt, Fr)).ToList();
        // ShowProfit is derived from Report, so its change must be raised by hand here for the
        // view to refresh.
        OnPropertyChanged(nameof(ShowProfit));
    });

    /// <summary>
    /// The load is started without awaiting it; overlapping loads are settled by the sequence
    /// counter.
    /// </summary>
    partial void OnKindChanged(PeriodKind value) { OnPropertyChanged(nameof(IsCustom)); _ = LoadAsync(); }
    partial void OnCustomFromChanged(DateTime? value) { if (IsCustom) _ = LoadAsync(); }
    partial void OnCustomToChanged(DateTime? value) { if (IsCustom) _ = LoadAsync(); }

    /// <summary>Le rapport courant tel qu'il apparaît à l'écran, prêt à aller dans un fichier.</summary>
    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync(pdf: false);

    [RelayCommand]
    private Task ExportPdfAsync() => ExportAsync(pdf: true);

    private async Task ExportAsync(bool pdf)
    {
        var r = Report;
        if (r is null) return;
        // The name ends on the day before Period.To.
        var baseName = $"Rapport {r.Period.From:yyyy-MM-dd} au {r.Period.To.AddDays(-1):yyyy-MM-dd}";
        var path = pdf
            ? Dialogs.SaveFile("Document PDF (*.pdf)|*.pdf", baseName + ".pdf")
            : Dialogs.SaveFile("Classeur Excel (*.xlsx)|*.xlsx", baseName + ".xlsx");
        // A cancelled save dialog returns null and ends the export without a message.
        if (path is null) return;

        // Uses the captured r rather than Report, so a reload finishing during the export cannot
        // mix two reports.
        await RunAsync(async () =>
        {
            var title = "Rapport des ventes — " + r.Period.Label;
            var summary = Summary(r);
            var sections = Sections(r);
            var shop = (await _settings.GetAsync()).ShopName;
            // Writing the file runs on a thread-pool thread, keeping the UI thread free.
            await Task.Run(() =>
            {
                if (pdf) ExportService.ToPdf(path, shop, title, summary, sections);
                else ExportService.ToExcel(path, title, summary, sections);
            });
        }, "Rapport exporté.");
    }

    /// <summary>Les tableaux de l'écran (plus vendus, moins vendus, employés), pour l'export.</summary>
    private static List<ExportService.Section> Sections(SalesReport r)
    {
        // Profit columns appear only when the report carries a gross profit, the same test
        // ShowProfit uses.
        var profit = r.GrossProfit is not null;
        ExportService.Section Products(string title, IReadOnlyList<ProductStat> stats) => new(title,
            profit ? ["Produit", "Quantité", "Chiffre d'affaires", "Bénéfice"] : ["Produit", "Quantité", "Chiffre d'affaires"],
            stats.Select(p => (IReadOnlyList<object?>)(profit
                ? [p.Name, p.Quantity, p.Revenue, p.Profit]
                : [p.Name, p.Quantity, p.Revenue])).ToList());
        return
        [
            Products("Produits les plus vendus", r.TopProducts),
            Products("Produits les moins vendus", r.LeastSold),
            new("Employés", ["Employé", "Ventes", "Chiffre d'affaires", "Annulations", "Retours"],
                r.Employees.Select(e => (IReadOnlyList<object?>)[e.Name, e.SalesCount, e.Revenue, e.Cancellations, e.Returns]).ToList()),
        ];
    }

    /// <summary>Les chiffres du haut de l'écran, à plat pour l'export.</summary>
    private static List<(string, string)> Summary(SalesReport r)
    {
        var list = new List<(string, string)>
        {
            ("Période", r.Period.Label),
            ("Chiffre d'affaires net", Money.Format(r.NetRevenue, "DA")),
            ("Ventes brutes", Money.Format(r.GrossSales, "DA")),
            ("Nombre de ventes", r.SalesCount.ToString(Fr)),
            ("Panier moyen", Money.Format(r.AverageTicket, "DA")),
            ("Remises", Money.Format(r.Discounts, "DA")),
            ("Remboursements", Money.Format(r.Refunds, "DA"))
        };
        // Gross profit and cost of goods rows are added only when present, so the summary holds 11
        // to 13 rows in a fixed order.
        if (r.GrossProfit is { } gp) list.Add(("Bénéfice brut", Money.Format(gp, "DA")));
        if (r.CostOfGoods is { } cog) list.Add(("Coût des marchandises", Money.Format(cog, "DA")));
        list.Add(("Achats", Money.Format(r.Purchases, "DA")));
        list.Add(("Retours", r.ReturnsCount.ToString(Fr)));
        list.Add(("Annulations", r.CancellationsCount.ToString(Fr)));
        list.Add(("Valeur du stock", Money.Format(r.StockValue, "DA")));
        return list;
    }
}
