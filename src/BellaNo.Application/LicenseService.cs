using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BellaNo.Domain;
using BellaNo.Infrastructure;
using BellaNo.Licensing;

namespace BellaNo.Application;

/// <summary>
/// Contrôle de licence hors ligne,
/// puis mode démo de <see cref="TrialDays"/> jours en l'absence de licence.
/// </summary>
public sealed class LicenseService(AppPaths paths, SettingsService settings, TimeProvider clock)
{
    private const string LastSeenKey = "License.LastSeenUtc";
    private const string RevokedKey = "License.Revoked";
    private const string TrialKey = "Demo.StartUtc";
    private string? _machineCode;
    private IReadOnlyList<string>? _components;

    /// <summary>Clé publique ECDSA P-256 compilée dans l'application (PEM).</summary>
    public string PublicKeyPem { get; init; } =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtqltaqRgZItMP9l3NHVLxUuVFwjm
        idmos+s9IQ24fpqBrPQnn7T56sajDNtbSdYn5TDtUWeN/5+xBiU61tFe8Q==
        -----END PUBLIC KEY-----
        """;

    /// <summary>Fournit l'empreinte machine (remplaçable en test).</summary>
    public Func<string> MachineCodeProvider { get; init; } = MachineFingerprint.Compute;

    /// <summary>Fournit les composants lisibles de l'empreinte.</summary>
    public Func<IReadOnlyList<string>> MachineComponentsProvider { get; init; } = MachineFingerprint.Components;

    /// <summary>Composants de l'empreinte de cette machine.</summary>
    public IReadOnlyList<string> MachineComponents =>
        _components ??= MachineComponentsProvider();

    /// <summary>Nombre de jours du mode démo.</summary>
    public int TrialDays { get; init; } = 15;

    /// <summary>Empreinte de cette machine.</summary>
    public string MachineCode => _machineCode ??= MachineCodeProvider();

    /// <summary>Dernier résultat de vérification.</summary>
    public LicenseCheck? Current { get; private set; }

    /// <summary>Vrai quand l'application fonctionne en mode démo.</summary>
    public bool IsTrial => Current is { IsValid: true, Data.IsDemo: true };

    /// <summary>Vérifie le fichier de licence local et met l'information à jour.</summary>
    public async Task<LicenseCheck> CheckAsync()
    {
        // A missing licence file passes null content to Validate.
        var content = File.Exists(paths.LicensePath) ? await File.ReadAllTextAsync(paths.LicensePath) : null;
        var now = clock.GetUtcNow().UtcDateTime;
        var lastSeen = await LastSeenAsync();

        // The revoked IDs and the last trusted time are passed in so Validate can reject revoked
        // licences and a clock that has gone back.
        var check = LicenseCodec.Validate(content, MachineCode, now, lastSeen, await RevokedAsync(), PublicKeyPem, MachineComponents);
        // The trial applies only when there is no licence file. A present but invalid licence does
        // not fall back to the trial.
        if (check.Status == LicenseStatus.Missing && TrialDays > 0)
            check = await TrialAsync(now, lastSeen);

        // N'enregistre la dernière date vue que quand tout le reste est sain.
        if (check.IsValid && (lastSeen is null || now > lastSeen))
            await SaveLastSeenAsync(now);

        Current = check;
        return check;
    }

    /// <summary>
    /// Importe et valide un fichier fourni par l'éditeur :
    /// un fichier de licence valide remplace l'actuel ;
    /// un fichier de révocation invalide la licence indiquée.
    /// </summary>
    public async Task<LicenseCheck> ImportAsync(string file)
    {
        var content = await File.ReadAllTextAsync(file);
        // The signature is verified before the document kind is read. An unsigned or altered file
        // is rejected outright.
        var data = LicenseCodec.Verify(content, PublicKeyPem) ?? throw new BusinessException(
            "Fichier de licence invalide : signature incorrecte ou fichier modifié.");

        if (data.Kind == LicenseDocumentKind.Revocation)
        {
            // The revoked ID is merged into the stored list without duplicates. The re-check then
            // updates Current.
            if (data.RevokedLicenseId is { } revoked)
            {
                var known = await RevokedAsync();
                await settings.SetRawAsync(RevokedKey, string.Join(';', known.Append(revoked).Distinct()));
            }
            return await CheckAsync();
        }

        var now = clock.GetUtcNow().UtcDateTime;
        // The file is fully validated for this machine before it is written. An invalid file never
        // replaces the installed licence.
        var check = LicenseCodec.Validate(content, MachineCode, now, await LastSeenAsync(), await RevokedAsync(), PublicKeyPem, MachineComponents);
        if (!check.IsValid)
            throw new BusinessException(check.Message);

        await File.WriteAllTextAsync(paths.LicensePath, content);
        return await CheckAsync();
    }

    /// <summary>Prépare une demande de licence pour cette machine.</summary>
    public ActivationRequest CreateRequest(string? shopName, string? phone) => new()
    {
        MachineCode = MachineCode,
        MachineComponents = MachineComponents,
        ComputerName = Environment.MachineName,
        ShopName = string.IsNullOrWhiteSpace(shopName) ? null : shopName.Trim(),
        Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
        AppVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "",
        RequestedAtUtc = clock.GetUtcNow().UtcDateTime,
    };

    /// <summary>Enregistre le fichier de demande de licence (*.clickreq).</summary>
    public async Task ExportRequestAsync(string file, string? shopName = null, string? phone = null)
        => await File.WriteAllTextAsync(file, CreateRequest(shopName, phone).Serialize());

    // ------------------------------------------------------------------ démo

    private async Task<LicenseCheck> TrialAsync(DateTime nowUtc, DateTime? lastSeen)
    {
        // An existing start date is kept. Saving it to every location re-creates any copy that was
        // deleted.
        var start = await TrialStartAsync() ?? nowUtc;
        await SaveTrialStartAsync(start);

        // Dates are local calendar days. With TrialDays = 15 and a start on day 1, the expiry is
        // day 16, so today < expiry allows days 1 to 15.
        var startDate = DateOnly.FromDateTime(start.ToLocalTime());
        var data = new LicenseData
        {
            ShopName = "Version de démonstration",
            Edition = "Démo",
            MachineCode = MachineCode,
            StartDate = startDate,
            ExpiryDate = startDate.AddDays(TrialDays),
            IssuedAtUtc = start,
        };

        // L'horloge a reculé par rapport à la dernière vérification : démo non fiable.
        if (lastSeen is { } seen && nowUtc < seen.AddHours(-1))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);

        // Reaching this point means the clock is no more than one hour behind the last trusted
        // time.
        var today = DateOnly.FromDateTime(nowUtc.ToLocalTime());
        return new LicenseCheck(today < data.ExpiryDate ? LicenseStatus.Valid : LicenseStatus.Expired, data);
    }

    /// <summary>
    /// Début de la démo. On retient la date la plus ANCIENNE trouvée : remettre
    /// l'horloge en arrière ne peut jamais rallonger la période d'essai.
    /// </summary>
    private async Task<DateTime?> TrialStartAsync()
    {
        var found = new List<long>();
        // The settings value has no HMAC. File copies count only when their HMAC matches this
        // machine.
        if (await settings.GetRawAsync(TrialKey) is { } stored && long.TryParse(stored, out var ticks))
            found.Add(ticks);
        foreach (var file in TrialFiles())
        {
            if (!File.Exists(file)) continue;
            var parts = (await File.ReadAllTextAsync(file)).Split('|');
            if (parts.Length == 2 && parts[1] == Hmac("demo|" + parts[0]) && long.TryParse(parts[0], out ticks))
                found.Add(ticks);
        }
        // The earliest date wins. A fresh or later copy therefore cannot push the start forward.
        return found.Count == 0 ? null : new DateTime(found.Min(), DateTimeKind.Utc);
    }

    private async Task SaveTrialStartAsync(DateTime startUtc)
    {
        var ticks = startUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        await settings.SetRawAsync(TrialKey, ticks);
        foreach (var file in TrialFiles())
        {
            // Write failures are ignored, so one location that cannot be written does not block
            // the trial.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, ticks + "|" + Hmac("demo|" + ticks));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Emplacements redondants du début de démo (données + sauvegarde externe).</summary>
    private IEnumerable<string> TrialFiles() =>
    [
        Path.Combine(paths.DataDir, "demo.anchor"),
        TrialBackupPath,
    ];

    /// <summary>Emplacement hors du dossier de l'application (survit à sa réinstallation).</summary>
    public string TrialBackupPath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BellaNo", "demo.dat");

    // ------------------------------------------------------------------ état

    private async Task<IReadOnlyCollection<Guid>> RevokedAsync()
        => (await settings.GetRawAsync(RevokedKey)) is { } raw
            ? raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList()
            : [];

    /// <summary>Dernière date d'horloge de confiance : on prend la plus récente des sources disponibles.</summary>
    private async Task<DateTime?> LastSeenAsync()
    {
        // The later of the settings value and the signed anchor is used. Deleting one source
        // cannot move the last-seen time backwards.
        DateTime? best = null;
        if (await settings.GetRawAsync(LastSeenKey) is { } parameter && long.TryParse(parameter, out var ticks))
            best = new DateTime(ticks, DateTimeKind.Utc);

        if (File.Exists(paths.ClockAnchorPath))
        {
            var parts = (await File.ReadAllTextAsync(paths.ClockAnchorPath)).Split('|');
            // The anchor HMAC is keyed by the machine code. A file copied from another machine or
            // edited by hand is ignored.
            if (parts.Length == 2 && parts[1] == Hmac(parts[0]) && long.TryParse(parts[0], out var anchorTicks))
            {
                var anchor = new DateTime(anchorTicks, DateTimeKind.Utc);
                if (best is null || anchor > best) best = anchor;
            }
        }
        return best;
    }

    private async Task SaveLastSeenAsync(DateTime nowUtc)
    {
        var ticks = nowUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        await settings.SetRawAsync(LastSeenKey, ticks);
        // Both sources are written so each can stand in for the other.
        await File.WriteAllTextAsync(paths.ClockAnchorPath, ticks + "|" + Hmac(ticks));
    }

    /// <summary>Signature HMAC des ancres, liée à la machine.</summary>
    private string Hmac(string value) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("BellaNo-anchor|" + MachineCode), Encoding.UTF8.GetBytes(value)));
}
