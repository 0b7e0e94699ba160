namespace BellaNo.Application;

/// <summary>Une ligne lisible de l'historique technico-commercial du telephone.</summary>
/// <param name="Date">Date de l'evenement (achat, cession, passage en panne).</param>
/// <param name="Label">Libelle francise pret a afficher.</param>
public sealed record PhoneEvent(DateTime Date, string Label);
