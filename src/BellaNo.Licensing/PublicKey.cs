namespace BellaNo.Licensing;

/// <summary>
/// Clé publique ECDSA P-256 (SubjectPublicKeyInfo, format PEM) embarquée dans le binaire.
/// </summary>
public static class PublicKey
{
    /// <summary>Clé publique PEM embarquée.</summary>
    public const string Pem = "-----BEGIN PUBLIC KEY-----\r\n" +
                              "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtqltaqRgZItMP9l3NHVLxUuVFwjm\r\n" +
                              "idmos+s9IQ24fpqBrPQnn7T56sajDNtbSdYn5TDtUWeN/5+xBiU61tFe8Q==\r\n" +
                              "-----END PUBLIC KEY-----";
}
