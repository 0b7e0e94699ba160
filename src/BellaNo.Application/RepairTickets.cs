/*
 * Holds the data entered when a device is dropped off for repair, and maps each repair status to
 * the French label shown on tickets and screens.
 */
using BellaNo.Domain;

namespace BellaNo.Application;

/// <summary>Informations du dépôt réparation.</summary>
public sealed record RepairInput
{
    /// <summary>
    /// Required text fields default to empty strings. Identifiers and condition details stay
    /// nullable when not given.
    /// </summary>
    public string CustomerName { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Model { get; init; } = "";
    public string? Imei { get; init; }
    public string? SerialNumber { get; init; }
    public string Issue { get; init; } = "";
    public string? PhysicalState { get; init; }
    public string? DepositedAccessories { get; init; }
    public string? Notes { get; init; }
}

/// <summary>Libellés français des statuts (pour tickets/affichage).</summary>
public static class RepairLabels
{
    /// <summary>
    /// Each status not matched above, including any added later, falls to "Annulé".
    /// </summary>
    public static string Status(RepairStatus s) => s switch
    {
        RepairStatus.Received      => "Reçu",
        RepairStatus.InProgress    => "En cours",
        RepairStatus.WaitingPart   => "En attente de pièce",
        RepairStatus.Ready         => "Terminé",
        RepairStatus.Delivered     => "Livré",
        _                          => "Annulé"
    };
}
