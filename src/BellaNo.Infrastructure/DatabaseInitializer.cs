/*
 * Brings the database up to date at startup: InitializeAsync takes a safety backup only when an
 * existing, non-empty database has pending migrations, then migrates, switches to WAL journaling
 * and seeds default data. SeedAsync fills roles, units, payment methods and categories, each only
 * when its table is empty, so a restart adds no duplicates. IntegrityCheckAsync is static and
 * shared with BackupService, which rejects any backup or restore whose result is not "ok".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using BellaNo.Domain;

namespace BellaNo.Infrastructure;

/// <summary>
/// Initialisation au démarrage : migrations + sauvegarde automatique avant migration.
/// </summary>
public sealed class DatabaseInitializer
{
    private readonly IDbContextFactory<ClickDbContext> _factory;
    private readonly AppPaths _paths;
    private readonly BackupService _backups;

    public DatabaseInitializer(IDbContextFactory<ClickDbContext> factory, AppPaths paths, BackupService backups)
    {
        _factory = factory;
        _paths = paths;
        _backups = backups;
    }

    public async Task InitializeAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Sauvegarde automatique avant migration de la base existante
        if (File.Exists(_paths.DatabasePath) && new FileInfo(_paths.DatabasePath).Length > 0)
        {
            var pending = (await db.Database.GetPendingMigrationsAsync()).ToList();
            if (pending.Count > 0)
                await _backups.CreateBackupAsync("avant-migration");
        }

        await db.Database.MigrateAsync();

        // Mode réseau : autoriser plusieurs lecteurs pendant qu'un poste écrit
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");

        await SeedAsync(db);
    }

    private static async Task SeedAsync(ClickDbContext db)
    {
        // Each block checks only whether its table has any row, so emptying one table makes the
        // next startup seed it again.
        if (!await db.Roles.AnyAsync())
        {
            db.Roles.AddRange(
                new Role { Name = "Propriétaire", Permissions = Permission.All, IsSystem = true },
                new Role { Name = "Gérant", IsSystem = true, Permissions =
                    Permission.Sales | Permission.ReturnRefund | Permission.Cash
                    | Permission.Clients | Permission.Products | Permission.Stock
                    | Permission.PriceChange | Permission.Reports | Permission.Export },
                new Role { Name = "Caissier", IsSystem = true, Permissions =
                    Permission.Sales | Permission.ReturnRefund | Permission.Cash | Permission.Clients },
                new Role { Name = "Responsable stock", IsSystem = true, Permissions =
                    Permission.Products | Permission.Stock | Permission.Reports },
                new Role { Name = "Employé", IsSystem = true, Permissions =
                    Permission.Clients | Permission.Stock }
            );
        }

        if (!await db.Units.AnyAsync())
        {
            var units = new (string Name, string Symbol, bool AllowsDecimal)[]
            {
                ("Pièce", "pc", false), ("Lot", "lot", false), ("Paquet", "paq", false),
                ("Carton", "ctn", false), ("Mètre", "m", true),
            };
            db.Units.AddRange(units.Select(u => new Unit { Name = u.Name, Symbol = u.Symbol, AllowsDecimal = u.AllowsDecimal, IsSystem = true }));
            // This save also writes any roles added above, because both sets are tracked by the
            // same context.
            await db.SaveChangesAsync();
        }

        if (!await db.PaymentMethods.AnyAsync())
        {
            db.PaymentMethods.AddRange(
                new PaymentMethod { Name = "Espèces", Kind = PaymentKind.Cash, SortOrder = 0 },
                new PaymentMethod { Name = "Carte bancaire", Kind = PaymentKind.Card, SortOrder = 1 },
                new PaymentMethod { Name = "Autre", Kind = PaymentKind.Other, SortOrder = 2 });
        }

        if (!await db.Categories.AnyAsync())
        {
            var cats = new (string Name, string Description, string Icon, string Color)[]
            {
                ("Téléphones", "Smartphones neufs et d'occasion", "📱", "#3B82F6"),
                ("Protections", "Coques, vitres de protection…", "🛡️", "#EC4899"),
                ("Chargeurs", "Chargeurs, câbles, adaptateurs…", "🔌", "#F97316"),
                ("Audio", "Écouteurs, casques, enceintes…", "🎧", "#8B5CF6"),
                ("Batteries", "Batteries externes (power banks)", "🔋", "#22C55E"),
                ("Stockage", "Cartes mémoire, supports…", "💾", "#06B6D4"),
                ("Pièces", "Écrans, batteries, connecteurs…", "🔧", "#10B981"),
                ("Divers", "Autres marchandises", "📦", "#64748B"),
            };
            // The counter advances as AddRange enumerates the projection, giving SortOrder 0 for
            // "Téléphones" up to 7 for "Divers".
            int order = 0;
            db.Categories.AddRange(cats.Select(c => new Category
            {
                Name = c.Name, Description = c.Description, Icon = c.Icon, Color = c.Color, SortOrder = order++
            }));
        }

        // Persists payment methods and categories, plus the roles when the units block did not
        // already save them.
        await db.SaveChangesAsync();
    }

    /// <summary>Vérification d'intégrité d'un fichier base (utilisé aussi pour les sauvegardes).</summary>
    public static async Task<string> IntegrityCheckAsync(string dbPath)
    {
        // Read-only and unpooled, so the check cannot create or change the file and leaves no
        // pooled handle on it.
        await using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // The first row is "ok" for a sound file, otherwise the first problem found; a null result
        // becomes "erreur", which callers treat as failure.
        var result = (string?)await cmd.ExecuteScalarAsync();
        return result ?? "erreur";
    }
}
