/*
 * Wraps a phone unit for the phone list, giving French labels for its condition and status and one
 * boolean per status for the view.
 */
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Ligne de la liste des téléphones : l'unité + libellés d'affichage.</summary>
public sealed record PhoneRow(PhoneUnit Unit)
{
    public string StatusLabel => PhoneLabels.Status(Unit.Status);
    public string ConditionLabel => Unit.Condition == PhoneCondition.New ? "Neuf" : "Occasion";
    public bool IsInStock => Unit.Status == PhoneStatus.InStock;
    public bool IsReserved => Unit.Status == PhoneStatus.Reserved;
    public bool IsSold => Unit.Status == PhoneStatus.Sold;
}
