namespace BellaNo.Licensing;

/// <summary>
/// Résultat d'une vérification de licence. <see cref="Status"/> explique pourquoi la
/// licence est ou n'est pas acceptée, pour que l'écran affiche un motif précis.
/// </summary>
public sealed record LicenseCheck(LicenseStatus Status, LicenseData? Data)
{
    /// <summary>La licence autorise l'usage du logiciel.</summary>
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>Jours restants avant expiration, ou <c>null</c> pour une licence à vie.</summary>
    public int? DaysLeft(DateTime nowLocal)
    {
        // Lifetime licences and a check with no licence data have no expiry, so callers get null
        // rather than a day count.
        if (Data is null || Data.IsLifetime)
        {
            return null;
        }

        // Whole calendar days, time of day ignored: expiry 10 March checked on 7 March gives 3; on
        // the expiry day gives 0; afterwards negative.
        return Data.ExpiryDate.DayNumber - DateOnly.FromDateTime(nowLocal).DayNumber;
    }

    /// <summary>Message court et lisible, utilisé dans le journal et à l'écran.</summary>
    public string Message => Status switch
    {
        LicenseStatus.Valid => "Licence active",
        LicenseStatus.Missing => "Aucune licence installée",
        LicenseStatus.InvalidSignature => "Fichier de licence invalide ou modifié",
        LicenseStatus.WrongMachine => "Cette licence appartient à un autre ordinateur",
        LicenseStatus.NotYetValid => "Licence pas encore valide",
        LicenseStatus.Expired => "Licence expirée",
        LicenseStatus.ClockTampered => "Horloge système incohérente (date reculée)",
        LicenseStatus.Revoked => "Licence révoquée",
        LicenseStatus.TrialExpired => "Période d'essai terminée",
        _ => Status.ToString(),
    };
}
