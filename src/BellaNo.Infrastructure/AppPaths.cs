namespace BellaNo.Infrastructure;

/// <summary>
/// Chemins de stockage de l'application. Base et sauvegardes dans le dossier
/// de données gérées (persistant entre mises à jour).
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        // An explicit root wins, then the BELLANO_DATA_DIR environment variable, then a
        // BellaNo folder under the machine-wide application data folder.
        Root = root ?? Environment.GetEnvironmentVariable("BELLANO_DATA_DIR")
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BellaNo");

        // The folders are created on every construction, so later file writes can assume they
        // exist; CreateDirectory does nothing if the folder is already there.
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(BackupsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ImagesDir);
    }

    public string Root { get; }
    public string DataDir => Path.Combine(Root, "data");
    public string DatabasePath => Path.Combine(DataDir, "bellano.db");
    public string BackupsDir => Path.Combine(Root, "backups");
    public string LogsDir => Path.Combine(Root, "logs");
    public string ImagesDir => Path.Combine(Root, "images");

    // Mode entreprise : licence + anti-recul d'horloge.
    public string LicensePath => Path.Combine(DataDir, "license.mclicklic");
    public string ClockAnchorPath => Path.Combine(DataDir, "clock.anchor");

    /// <summary>
    /// Foreign Keys=True turns on SQLite foreign key enforcement, which is off by default on each
    /// connection.
    /// </summary>
    public string ConnectionString =>
        $"Data Source={DatabasePath};Foreign Keys=True;Pooling=True";
}
