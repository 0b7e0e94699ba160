using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BellaNo.Licensing;

/// <summary>Lisent, vérifient et créent les certificats .mclic.</summary>
public static class LicenseCodec
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private sealed record Envelope(string Payload, string Signature);

    /// <summary>Fabrique un fichier .mclic signé avec la clé privée.</summary>
    public static string Sign(LicenseData data, ECDsa privateKey)
    {
        // The signature covers these exact UTF-8 bytes, which is why the payload travels
        // base64-encoded rather than as re-serialized JSON.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(data, Json);
        byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Envelope(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(signature)), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Vérifie la signature puis la validité du contenu. null si altéré.</summary>
    public static LicenseData? Verify(string fileContent, string publicKeyPem)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(fileContent);
            if (envelope is null) return null;
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            byte[] signature = Convert.FromBase64String(envelope.Signature);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                return null;

            // Deserialization happens only after the signature check, so unsigned content never
            // reaches LicenseData.
            var data = JsonSerializer.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload), Json);
            // A correctly signed document for another product is treated as tampered.
            return data is { Product: LicenseData.ProductId } ? data : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// <paramref name="nowUtc"/> est l'heure courante en UTC.
    /// <paramref name="lastSeenUtc"/> est la plus grande heure vue localement en UTC
    /// (une marche arrière d'horloge signale une horloge trafiquée).
    /// </summary>
    public static LicenseCheck Validate(string fileContent,
                                        string machineCode,
                                        DateTime nowUtc,
                                        DateTime? lastSeenUtc,
                                        IReadOnlyCollection<Guid> revokedIds,
                                        string? publicKeyPem = null,
                                        IReadOnlyList<string>? machineComponents = null)
    {
        if (string.IsNullOrWhiteSpace(fileContent))
            return new LicenseCheck(LicenseStatus.Missing, null);

        var data = Verify(fileContent, publicKeyPem ?? "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtqltaqRgZItMP9l3NHVLxUuVFwjm\r\nidmos+s9IQ24fpqBrPQnn7T56sajDNtbSdYn5TDtUWeN/5+xBiU61tFe8Q==\r\n-----END PUBLIC KEY-----");
        // Revocation files are signed too, so a valid signature alone is not enough: only License
        // documents activate.
        if (data is null || data.Kind != LicenseDocumentKind.License)
            return new LicenseCheck(LicenseStatus.InvalidSignature, null);

        // Lié à cette machine ? Après un changement matériel, la machine est
        // retrouvée si au moins 3 composants de l'empreinte enregistrée correspondent
        bool wrongMachine = !string.Equals(data.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase);
        if (wrongMachine)
        {
            // Without the caller's current components, only an exact machine code match is
            // accepted.
            if (machineComponents is null ||
                MachineFingerprint.MatchingComponents(data.MachineComponents, machineComponents) < 3)
            {
                return new LicenseCheck(LicenseStatus.WrongMachine, data);
            }
        }

        // Revocation is checked after the machine, so a revoked licence copied to another PC
        // reports WrongMachine.
        if (revokedIds.Contains(data.LicenseId))
            return new LicenseCheck(LicenseStatus.Revoked, data);

        // Horloge reculée = on refuse de fonctionner plutôt que de laisser tourner
        if (lastSeenUtc is { } seen && nowUtc < seen.AddHours(-2))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);

        // Date de certification dans le futur (licence fabriquée pour contourner)
        if (data.IssuedAtUtc > nowUtc.AddDays(1))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);

        // Les bornes sont des dates calendaires signées
        DateOnly today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        // Both bounds are inclusive, using the local calendar day, not UTC.
        if (today < data.StartDate) return new LicenseCheck(LicenseStatus.NotYetValid, data);
        if (today > data.ExpiryDate) return new LicenseCheck(LicenseStatus.Expired, data);

        return new LicenseCheck(LicenseStatus.Valid, data);
    }
}
