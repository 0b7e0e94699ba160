/*
 * Carries a shop's activation request as JSON: Serialize writes every property as indented JSON,
 * and Parse reads it back, turning malformed JSON, a foreign product name, an ill-formed machine
 * code or a component count other than four into a FormatException with a French message.
 */
using System.Text.Json;

namespace BellaNo.Licensing;

/// <summary>
/// Demande d'activation (fichier .mcreq).
/// Elle ne contient aucune donnée sur les ventes du magasin.
/// </summary>
public sealed record ActivationRequest
{
    public const string Extension = ".mcreq";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Product { get; init; } = LicenseData.ProductId;
    /// <summary>
    /// Each new instance gets a fresh identifier; a parsed file keeps the one it carries, if
    /// present.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.NewGuid();
    public string MachineCode { get; init; } = "";
    public IReadOnlyList<string> MachineComponents { get; init; } = Array.Empty<string>();
    public string ComputerName { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateTime RequestedAtUtc { get; init; }

    public string Serialize()
    {
        return JsonSerializer.Serialize(this, Json);
    }

    public static ActivationRequest Parse(string content)
    {
        ActivationRequest? request;
        try
        {
            // Uses default serializer options rather than Json, so property names must match in
            // case exactly.
            request = JsonSerializer.Deserialize<ActivationRequest>(content);
        }
        catch (JsonException)
        {
            throw new FormatException("Ce fichier n'est pas une demande d'activation BellaNo.");
        }

        if (request is null || request.Product != LicenseData.ProductId)
            throw new FormatException("Ce fichier n'est pas une demande d'activation BellaNo.");
        if (!MachineFingerprint.IsWellFormed(request.MachineCode))
            throw new FormatException("Code PC invalide dans la demande.");
        // Exactly four are required: a list of three or five components is rejected just like an
        // empty one.
        if (request.MachineComponents.Count != 4)
            throw new FormatException("Empreinte matérielle incomplète dans la demande.");

        return request;
    }
}
