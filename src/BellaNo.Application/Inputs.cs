/*
 * Plain data carriers passed between forms and application services: product and party input, rows
 * read for an import preview, and report and dashboard results. None of them hold logic. Most
 * properties are init-only or positional, so a value is fixed once it is built. ImportRow is the
 * exception: its Status and Message can be set after the row has been read, so a preview step can
 * give its verdict on the same object.
 */
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>Saisie d'une fiche article (création et modification).</summary>
public sealed class ProductInput
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a form that never fills it still hands over
    /// a string.
    /// </summary>
    public string Name { get; init; } = "";
    public ProductKind Kind { get; init; }
    public string? Color { get; init; }
    public string? CompatibleModels { get; init; }
    public string? Quality { get; init; }
    public string? Reference { get; init; }
    public string? Brand { get; init; }
    public string? Description { get; init; }
    public string? PhotoPath { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    public decimal InitialQuantity { get; init; }
    public decimal MinStock { get; init; }
    public int? CategoryId { get; init; }
    public int? SubCategoryId { get; init; }
    public int? UnitId { get; init; }
    public int? SupplierId { get; init; }
    public DateTime? ExpiryDate { get; init; }
    /// <summary>
    /// Defaults to true, so input built without setting it describes an active product.
    /// </summary>
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Both code lists default to empty, so callers can loop over them without a null check.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = [];
    public IReadOnlyList<PackBarcode> PackBarcodes { get; init; } = [];
}

/// <summary>Code d'un conditionnement et le nombre d'unités de base qu'il compte.</summary>
public sealed record PackBarcode(string Code, decimal Quantity);

/// <summary>Fournisseur ou client.</summary>
public sealed record PartyInput(string Name, string? Phone, string? Address, string? Notes, bool IsActive);

/// <summary>Ligne lue d'un fichier d'import, avec son verdict d'aperçu.</summary>
public sealed class ImportRow
{
    public int Line { get; init; }
    public string Name { get; init; } = "";
    public string? Barcode { get; init; }
    public string? Reference { get; init; }
    public string? Category { get; init; }
    public string? Brand { get; init; }
    public string? Unit { get; init; }
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
    public decimal Quantity { get; init; }
    public decimal MinStock { get; init; }
    /// <summary>
    /// Every row starts as Ok. Status and Message are the only settable members of this class.
    /// </summary>
    public ImportRowStatus Status { get; set; } = ImportRowStatus.Ok;
    public string? Message { get; set; }
}

/// <summary>Chiffres d'une période ; coût et marge restent nuls sans le droit de les voir.</summary>
public sealed class SalesReport
{
    /// <summary>
    /// Marked required, so every object initializer for a report must give a period.
    /// </summary>
    public required ReportPeriod Period { get; init; }
    public int SalesCount { get; init; }
    public int ReturnsCount { get; init; }
    public int CancellationsCount { get; init; }
    public decimal GrossSales { get; init; }
    public decimal Discounts { get; init; }
    public decimal Refunds { get; init; }
    public decimal NetRevenue { get; init; }
    public decimal AverageTicket { get; init; }
    public decimal Purchases { get; init; }
    public decimal StockValue { get; init; }
    /// <summary>
    /// Unlike the other totals, which default to zero, these two can stay null.
    /// </summary>
    public decimal? CostOfGoods { get; init; }
    public decimal? GrossProfit { get; init; }
    /// <summary>
    /// The chart and ranking lists default to empty rather than null.
    /// </summary>
    public IReadOnlyList<DayPoint> Daily { get; init; } = [];
    public IReadOnlyList<ProductStat> TopProducts { get; init; } = [];
    public IReadOnlyList<ProductStat> LeastSold { get; init; } = [];
    public IReadOnlyList<EmployeeStat> Employees { get; init; } = [];
}

/// <summary>Tableau de bord de l'accueil.</summary>
public sealed record Dashboard(decimal TodayRevenue, decimal? TodayProfit, decimal? ChangeVsYesterdayPct, int TodaySales,
    bool OwnSalesOnly, IReadOnlyList<DayPoint> Last7Days, IReadOnlyList<Sale> RecentSales);
