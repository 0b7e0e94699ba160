using Microsoft.Data.Sqlite;

namespace BellaNo.Infrastructure;

/// <summary>
/// Sauvegarde / restauration par copie d'instantané SQLite (API BackupDatabase :
/// copie cohérente même base ouverte, tient compte du WAL).
/// </summary>
public sealed class BackupService
{
    private readonly AppPaths _paths;

    public BackupService(AppPaths paths) => _paths = paths;

    /// <summary>Crée une sauvegarde horodatée, la vérifie, retourne son chemin.</summary>
    public async Task<string> CreateBackupAsync(string tag = "manuelle", string? targetFolder = null)
    {
        var folder = targetFolder ?? _paths.BackupsDir;
        Directory.CreateDirectory(folder);
        // The millisecond timestamp keeps two backups made in the same second apart; the tag sits
        // last in the name, so the bellano_*.db pattern still matches every backup.
        var target = Path.Combine(folder, $"bellano_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.db");

        if (!File.Exists(_paths.DatabasePath))
            throw new InvalidOperationException("Aucune base de données à sauvegarder.");

        // Pooling is off on both connections so no pooled handle keeps the backup file open after
        // the copy.
        await Task.Run(() =>
        {
            using var src = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
            using var dst = new SqliteConnection($"Data Source={target};Pooling=False");
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        });

        // A copy that fails the integrity check is deleted before the exception is thrown, so a
        // bad file never stays in the folder.
        var integrity = await DatabaseInitializer.IntegrityCheckAsync(target);
        if (integrity != "ok")
        {
            File.Delete(target);
            throw new InvalidOperationException($"Sauvegarde invalide : {integrity}");
        }
        return target;
    }

    /// <summary>Rotation : conserve les N sauvegardes les plus récentes.</summary>
    public void Prune(int keep)
    {
        // Files are ordered by creation time, not by the timestamp in the name, so a copied-in
        // backup counts as recent.
        var files = new DirectoryInfo(_paths.BackupsDir)
            .GetFiles("bellano_*.db")
            .OrderByDescending(f => f.CreationTimeUtc);
        // keep is raised to at least 1, so zero or a negative value still leaves the newest
        // backup.
        foreach (var old in files.Skip(Math.Max(keep, 1)))
            old.Delete();
    }

    public IReadOnlyList<FileInfo> List() =>
        new DirectoryInfo(_paths.BackupsDir)
            .GetFiles("bellano_*.db")
            .OrderByDescending(f => f.CreationTimeUtc)
            .ToList();

    /// <summary>
    /// Restaure une sauvegarde. Vérifie l'intégrité ET la structure avant d'écraser
    /// (un fichier .db quelconque, valide SQLite, est refusé).
    /// Prend d'abord une sauvegarde de sécurité.
    /// </summary>
    public async Task RestoreAsync(string backupFile)
    {
        var integrity = await DatabaseInitializer.IntegrityCheckAsync(backupFile);
        if (integrity != "ok")
            throw new InvalidOperationException($"Fichier de sauvegarde corrompu : {integrity}");

        if (!await HasClickSchemaAsync(backupFile))
            throw new InvalidOperationException(
                "Ce fichier n'est pas une sauvegarde BellaNo.");

        // Sauvegarde de l'état courant AVANT d'écraser — AVANT toute purge du
        // pool, sinon Create() rouvrirait le fichier à restaurer (WAL absente
        // d'une sauvegarde manuelle → fichier recréé vide, backup corrompu).
        if (File.Exists(_paths.DatabasePath))
            await CreateBackupAsync("avant-restauration");

        // Pools are cleared before the overwrite so no pooled connection holds the live file, and
        // cleared again afterwards so later connections read the restored data.
        SqliteConnection.ClearAllPools();
        await Task.Run(() =>
        {
            // The source is opened read-only so the chosen backup file is never changed by the
            // restore.
            using var src = new SqliteConnection($"Data Source={backupFile};Mode=ReadOnly;Pooling=False");
            using var dst = new SqliteConnection($"Data Source={_paths.DatabasePath};Pooling=False");
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        });
        SqliteConnection.ClearAllPools();
    }

    /// <summary>La sauvegarde contient-elle les tables principales de ce logiciel
    /// (Sales, Products, Users) ?</summary>
    private static async Task<bool> HasClickSchemaAsync(string file)
    {
        await using var conn = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN " +
            "('Sales','Products','Users')";
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // All three tables must exist; a valid SQLite file with only some of them is refused.
        return count == 3;
    }
}
