namespace BellaNo.Licensing;

/// <summary>
/// Type de document signé contenu dans un fichier de licence : une <b>licence</b> normale,
/// ou une liste de <b>révocations</b>.
/// </summary>
public enum LicenseDocumentKind
{
    /// <summary>
    /// Values start at 1, so a zero left by an unset field matches neither kind.
    /// </summary>
    License = 1,
    Revocation = 2,
}
