/*
 * ShopSettings is stored as one JSON document under the "Shop" key of the Settings table.
 * SettingsService reads that row once and caches the result. SaveAsync checks the Settings
 * permission, then passes the acting user's id to SaveInternalAsync. SaveInternalAsync validates
 * the print widths, upserts the row, writes an audit entry when it has a user id, then refreshes
 * the cache and raises Changed. GetRawAsync and SetRawAsync read and write other keys directly,
 * bypassing the cache.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>
/// Properties missing from the stored JSON keep the initializer defaults below, because the
/// deserializer builds the object first and sets only the properties it finds.
/// </summary>
public sealed class ShopSettings
{
    public string ShopName { get; set; } = "BellaNo";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? LogoPath { get; set; }
    public string Currency { get; set; } = "DH";   // Maroc par défaut
    public string AccentColor { get; set; } = "#0F6BD0";
    public string? PrinterName { get; set; }
    public string? LabelPrinterName { get; set; }
    public int LabelWidthMm { get; set; } = 60;    // pour le format d'impression des codes-barres
    public string? A4PrinterName { get; set; }     // imprimante dédiée à l'A4
    public int TicketWidthMm { get; set; } = 80;
    public bool PrintAutomatically { get; set; }
    public string? ReceiptFooter { get; set; } = "Merci de votre confiance !";
    public bool LowStockAlerts { get; set; } = true;
    public bool ExpiryEnabled { get; set; } = false;
    public int ExpiryAlertDays { get; set; } = 30;
    public bool BlockOutOfStockSales { get; set; } = true;
    public int ScanDuplicateMs { get; set; } = 150;
    public bool AutoBackupEnabled { get; set; } = true;
    public int AutoBackupHours { get; set; } = 24;
    public int BackupKeepCount { get; set; } = 10;
    public string BackupFolder { get; set; } = "";   // dossier de sauvegarde
    public DateTime? LastBackupAt { get; set; }
    public List<string> SparePartQualities { get; set; } = ["Normale", "Premium", "Ancienne", "Originale"];
}

public sealed class SettingsService : ServiceBase
{
    /// <summary>
    /// Raised only after a successful save, with the same instance that becomes the cache.
    /// </summary>
    public event Action<ShopSettings>? Changed;
    private const string Key = "Shop";
    /// <summary>
    /// Null until the first GetAsync or save; GetAsync hands out this very instance rather than a
    /// copy.
    /// </summary>
    private ShopSettings? _cache;

    public SettingsService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    public async Task<ShopSettings> GetAsync()
    {
        // Once loaded, the value is never re-read from the database, so later writes to the row
        // made outside SaveInternalAsync stay invisible here.
        if (_cache is not null) return _cache;
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(Key);
        // A missing row, a null value, or JSON that deserializes to null all fall back to a fresh
        // default instance.
        _cache = row?.Value is null ? new ShopSettings()
                 : JsonSerializer.Deserialize<ShopSettings>(row.Value) ?? new ShopSettings();
        return _cache;
    }

    public async Task SaveAsync(ShopSettings settings)
    {
        // The user returned by Require supplies the id recorded in the audit entry.
        var admin = Session.Require(Permission.Settings);
        await SaveInternalAsync(settings, admin.Id);
    }

    /// <summary>Sauvegarde des réglages SANS contrôle de permission — réservé au service
    /// de sauvegarde automatique (qui persiste sa propre configuration, ex. LastBackupAt).
    /// Commun avec SaveAsync : validation (formats) + événement Changed + audit.</summary>
    public async Task SaveInternalAsync(ShopSettings settings, int? userId = null)
    {
        // Validation des formats (avant tout accès base)
        if (settings.TicketWidthMm is not (58 or 80))
            throw new BusinessException("Format de ticket : 58 ou 80 mm.");
        // Values are checked as a closed set: for example, 70 is rejected even though it falls
        // inside the 40–60 range.
        if (settings.LabelWidthMm is not (40 or 50 or 60))
            throw new BusinessException("Largeur d'étiquette : 40, 50 ou 60 mm.");

        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(Key);
        // Upsert: the first save creates the row, and later saves overwrite its JSON.
        if (row is null) db.Settings.Add(row = new AppSetting { Key = Key });
        row.Value = JsonSerializer.Serialize(settings);
        // Calls without a user id, such as the automatic backup's, leave no audit entry.
        if (userId.HasValue) db.Audit(userId, "Paramètres modifiés", at: Now);
        await db.SaveChangesAsync();

        // Reached only if SaveChangesAsync did not throw, so a failed save leaves the previous
        // cache and raises no event.
        _cache = settings;
        Changed?.Invoke(settings);
    }

    // Paires clé/valeur hors objet ShopSettings.
    // N'utilise PAS _cache, volontairement : évite qu'un SaveAsync (qui ne connaît pas
    // ces clés) n'écrase les valeurs lues ailleurs.
    public async Task<string?> GetRawAsync(string key)
    {
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(key);
        return row?.Value;
    }

    /// <summary>
    /// Upsert with no cache involvement; a null value is stored as null rather than deleting the
    /// row.
    /// </summary>
    public async Task SetRawAsync(string key, string? value)
    {
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(key);
        if (row is null) db.Settings.Add(row = new AppSetting { Key = key });
        row.Value = value;
        await db.SaveChangesAsync();
    }
}
