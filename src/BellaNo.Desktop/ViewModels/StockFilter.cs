namespace BellaNo.Desktop.ViewModels;

/// <summary>Filtre appliqué à la liste du stock.</summary>
public enum StockFilter
{
    /// <summary>
    /// All is value 0, so a StockFilter field left unset starts as All.
    /// </summary>
    All,
    Alerts,
    Low,
    Out,
    Expiry
}
