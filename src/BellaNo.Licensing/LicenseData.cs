using System.Text.Json.Serialization;

namespace BellaNo.Licensing;

/// <summary>
/// Contenu d'un fichier certifié .mclic, signé par une clé privée ECDSA P-256.
/// L'application embarque seulement la clé publique : elle peut vérifier la
/// signature mais jamais en fabriquer une.
/// </summary>
public sealed record LicenseData
{
    public const string ProductId = "BellaNo";

    /// <summary>
    /// Without this attribute, a payload missing Product would silently take the default and pass
    /// the product check.
    /// </summary>
    [JsonRequired] public string Product { get; init; } = ProductId;
    /// <summary>
    /// The default is License, so a payload without Kind is treated as an activation certificate.
    /// </summary>
    public LicenseDocumentKind Kind { get; init; } = LicenseDocumentKind.License;
    public Guid LicenseId { get; init; } = Guid.NewGuid();
    public string ShopName { get; init; } = "";
    public string OwnerName { get; init; } = "";

    // Machine sur laquelle la licence est utilisable
    public string MachineCode { get; init; } = "";

    // Durée de jouissance : dates calendaires incluses
    public DateOnly StartDate { get; init; }
    /// <summary>
    /// DateOnly.MaxValue marks a lifetime licence; see IsLifetime.
    /// </summary>
    public DateOnly ExpiryDate { get; init; }

    // Date de certification (en UTC)
    public DateTime IssuedAtUtc { get; init; }

    public string Edition { get; init; } = "Pro"; // "Install", "Pro" ou "SuperPro"
    public string Versions { get; init; } = "1.x"; // plage couverte, ex. 1.x
    public string CustomerCode { get; init; } = ""; // ex. MC-0042

    /// <summary>Composants matériels de la demande. Quand 3 ou 4 correspondent à
    /// cette licence, la machine est retrouvée malgré le changement de l'autre.</summary>
    public IReadOnlyList<string> MachineComponents { get; init; } = Array.Empty<string>();

    /// <summary>Sur un fichier .mcrevoke : licence à retirer</summary>
    public Guid? RevokedLicenseId { get; init; }

    /// <summary>
    /// Derived properties are excluded so the signed payload holds only stored fields.
    /// </summary>
    [JsonIgnore]
    public bool IsLifetime => ExpiryDate == DateOnly.MaxValue;

    /// <summary>"à vie" sinon "jusqu'au jj/mm/aaaa"</summary>
    [JsonIgnore]
    public string ExpiryLabel => IsLifetime
        ? "à vie"
        : $"jusqu'au {ExpiryDate:dd/MM/yyyy}";

    /// <summary>Licence de démonstration : édition <see cref="DemoEdition"/>.</summary>
    public const string DemoEdition = "Démo";
    /// <summary>
    /// Matching is exact and case-sensitive, so "Demo" without the accent is not a demo edition.
    /// </summary>
    [JsonIgnore]
    public bool IsDemo => Edition == DemoEdition;
}
