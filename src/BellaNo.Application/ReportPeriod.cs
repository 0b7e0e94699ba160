/*
 * Turns a period choice into a date range with a French label. The range runs from From,
 * inclusive, to To, exclusive, and To is always midnight after the last included day. Queries can
 * therefore keep rows with From <= date < To. The small records below carry per-day, per-product
 * and per-employee figures.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;

namespace BellaNo.Application;

public sealed record ReportPeriod(DateTime From, DateTime To, string Label)
{
    /// <summary>
    /// ((int)DayOfWeek + 6) % 7 counts the days since Monday: Wednesday (3) gives 2, and Sunday (0)
    /// gives 6. Any kind not listed falls to the custom range, and a missing custom bound defaults
    /// to today.
    /// </summary>
    public static ReportPeriod For(PeriodKind kind, DateTime now, DateTime? customFrom = null, DateTime? customTo = null)
    {
        var today = now.Date;
        return kind switch
        {
            PeriodKind.Today => new ReportPeriod(today, today.AddDays(1), "Aujourd'hui"),
            PeriodKind.Yesterday => new ReportPeriod(today.AddDays(-1), today, "Hier"),
            PeriodKind.Week => new ReportPeriod(today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today.AddDays(1), "Cette semaine"),
            PeriodKind.Month => new ReportPeriod(new DateTime(today.Year, today.Month, 1), today.AddDays(1), "Ce mois"),
            PeriodKind.Year => new ReportPeriod(new DateTime(today.Year, 1, 1), today.AddDays(1), "Cette année"),
            _ => new ReportPeriod((customFrom ?? today).Date, (customTo ?? today).Date.AddDays(1), $"Du {(customFrom ?? today):dd/MM/yyyy} au {(customTo ?? today):dd/MM/yyyy}"),
        };
    }
}

public sealed record ProductStat(int ProductId, string Name, decimal Quantity, decimal Revenue, decimal Profit);
public sealed record EmployeeStat(string Name, int SalesCount, decimal Revenue, int Cancellations, int Returns);
public sealed record DayPoint(DateTime Day, decimal Revenue);
