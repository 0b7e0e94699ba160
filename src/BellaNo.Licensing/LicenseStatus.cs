namespace BellaNo.Licensing;

/// <summary>Motif d'acceptation ou de refus d'une licence.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Explicit numbers keep each status stable if it is stored or logged as an integer; reordering
    /// must not renumber them.
    /// </summary>
    Valid = 0,
    Missing = 1,
    InvalidSignature = 2,
    WrongMachine = 3,
    NotYetValid = 4,
    Expired = 5,
    ClockTampered = 6,
    Revoked = 7,
    TrialExpired = 8,
}
