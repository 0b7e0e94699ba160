using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>
/// Totaux d'une session de caisse, tels qu'affichés à la clôture.
/// </summary>
/// <param name="CashSales">Ventes réglées en espèces pendant la session.</param>
/// <param name="CardSales">Ventes par carte bancaire.</param>
/// <param name="OtherSales">Tout ce qui n'est ni espèces ni carte.</param>
/// <param name="Refunds">Espèces rendues aux clients.</param>
/// <param name="Expenses">Sorties d'espèces déclarées pendant la session.</param>
/// <param name="SaleCount">Nombre de tickets finalisés.</param>
public sealed record CashSummary(
    CashSession Session,
    decimal CashSales,
    decimal CardSales,
    decimal OtherSales,
    decimal Refunds,
    decimal Expenses,
    int SaleCount)
{
    /// <summary>Espèces attendues dans le tiroir à la clôture.</summary>
    public decimal ExpectedCash => Session.OpeningFloat + CashSales - Refunds - Expenses;
}
