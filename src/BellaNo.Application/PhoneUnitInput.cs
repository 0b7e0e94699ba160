using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Application;

/// <summary>
/// Entree utilisee pour la creation et la modification d'un <see cref="PhoneUnit"/>
/// via <see cref="PhoneService"/>. L'etat METIER est un <see cref="PhoneCondition"/>
/// ; les etats cosmetiques / fonctionnels et la sante de batterie en sont des PRECISIONS
/// optionnelles.
/// </summary>
public sealed record PhoneUnitInput
{
    /// <summary>
    /// Only carries the identifier; nothing here checks that the product exists.
    /// </summary>
    public int ProductId { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so an input built without an IMEI still holds
    /// a non-null value.
    /// </summary>
    public string Imei1 { get; init; } = "";
    public string? Imei2 { get; init; }
    public string? SerialNumber { get; init; }
    /// <summary>
    /// New is what a handset gets when the caller sets no condition.
    /// </summary>
    public PhoneCondition Condition { get; init; } = PhoneCondition.New;
    public string? CosmeticState { get; init; }
    public string? FunctionalState { get; init; }
    public int? BatteryHealth { get; init; }
    public string? IncludedAccessories { get; init; }
    public string? Notes { get; init; }
    public int? SupplierId { get; init; }
    public DateTime? PurchaseDate { get; init; }
    /// <summary>
    /// Plain decimals default to zero when left unset, unlike the nullable fields above.
    /// </summary>
    public decimal PurchasePrice { get; init; }
    public decimal SalePrice { get; init; }
}
