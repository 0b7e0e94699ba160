/*
 * Backs the owner-only settings screen, which edits shop settings and manages printers, backups,
 * the licence, the user's password and a full reset of activity. OnNavigatedToAsync copies the
 * stored ShopSettings into bindable properties each time the screen opens. BuildAsync turns those
 * properties back into a validated copy of the settings, and both SaveAsync and TestPrintAsync use
 * that copy. Every long operation runs through RunAsync, whose boolean result lets the reset and
 * restore flows stop before their follow-up steps. Restoring a backup ends by starting a new
 * process and shutting down the current one.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;
using BellaNo.Infrastructure;
using BellaNo.Licensing;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Paramètres du commerce — réservés au Propriétaire.</summary>
[RequiresPermission(Permission.Settings)]
public sealed partial class SettingsViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Placeholder shown as the first receipt printer entry; BuildAsync turns it into a null
    /// PrinterName, and OnNavigatedToAsync turns null back into it.
    /// </summary>
    public const string DefaultPrinter = "Imprimante par défaut de Windows";

    /// <summary>
    /// Services injected by the constructor; the view model stores them and never replaces them.
    /// </summary>
    private readonly SettingsService settings;
    private readonly ReceiptPrinter printer;
    private readonly BackupService backups;
    private readonly AppPaths paths;
    private readonly LicenseService license;
    private readonly AuthService auth;
    private readonly ShellViewModel shell;
    private readonly TimeProvider clock;
    private readonly AdminService admin;
    private readonly UserSession session;

    public SettingsViewModel(
        SettingsService settings, ReceiptPrinter printer, BackupService backups,
        AppPaths paths, LicenseService license, AuthService auth, ShellViewModel shell,
        TimeProvider clock, AdminService admin, UserSession session)
    {
        this.settings = settings;
        this.printer = printer;
        this.backups = backups;
        this.paths = paths;
        this.license = license;
        this.auth = auth;
        this.shell = shell;
        this.clock = clock;
        this.admin = admin;
        this.session = session;
        // Gives the receipt printer picker one valid entry before OnNavigatedToAsync clears and
        // refills the list.
        Printers.Add(DefaultPrinter);
    }

    /// <summary>
    /// True only when a user is logged in and that user is the owner; with no current user it is
    /// false rather than null.
    /// </summary>
    public bool IsOwner => session.Current?.IsOwner == true;

    /// <summary>Remise à zéro complète de l'activité (Propriétaire) — double confirmation + sauvegarde auto.</summary>
    [RelayCommand]
    private async Task ResetActivityAsync()
    {
        // First of two confirmations; cancelling here returns before anything is prompted or
        // erased.
        if (!Dialogs.Confirm(
                "Tout supprimer",
                "Toutes les ventes, achats, retours, caisses et mouvements de stock seront effacés et tous les stocks remis à 0.\n\n"
                + "Cette action est irréversible (une sauvegarde est faite avant).",
                "Continuer", danger: true))
        {
            return;
        }

        var confirm = Dialogs.Prompt(
            "Confirmation finale",
            "Pour confirmer, tapez le mot SUPPRIMER en majuscules.",
            label: "Confirmation");
        // A null answer is treated as a cancel and exits without a message, unlike wrong text.
        if (confirm is null)
        {
            return;
        }

        // Exact, case-sensitive match, so "supprimer" or the word with extra spaces is refused and
        // nothing is deleted.
        if (confirm != "SUPPRIMER")
        {
            Toasts.Error("Confirmation incorrecte : rien n'a été supprimé.");
            return;
        }

        // Filled from inside the lambda with the safety backup path that ResetActivityAsync
        // returns; it is only shown after the work succeeds.
        string? backup = null;
        var ok = await RunAsync(async () => backup = await admin.ResetActivityAsync());
        if (!ok)
        {
            return;
        }

        // The reset produced a new backup file, so the list is rebuilt before the result is shown,
        // and the shell alerts are refreshed afterwards to match the erased data.
        LoadBackups();
        Dialogs.Alert(
            "Remise à zéro effectuée",
            $"L'activité a été effacée et les stocks remis à 0.\n\nSauvegarde de sécurité :\n{backup}",
            MessageKind.Success);
        await shell.RefreshAlertsAsync();
    }

    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<BackupRow> Backups { get; } = [];

    /// <summary>Chemin de la base de données locale (affiché à l'Administrateur).</summary>
    public string DataRoot => paths.Root;

    /// <summary>Code PC à transmettre pour obtenir la licence.</summary>
    public string MachineCode => license.MachineCode;

    /// <summary>Affichage du dossier choisi (ou du chemin interne par défaut).</summary>
    public string BackupFolderDisplay =>
        string.IsNullOrWhiteSpace(BackupFolder) ? $"Dossier interne ({paths.BackupsDir})" : BackupFolder!;

    /// <summary>Destination de la sauvegarde automatique (null = dossier interne).</summary>
    [ObservableProperty] private string? _backupFolder;

    /// <summary>
    /// BackupFolderDisplay is computed, so without this notification the display would not update
    /// after PickBackupFolder or ResetBackupFolder.
    /// </summary>
    partial void OnBackupFolderChanged(string? value) => OnPropertyChanged(nameof(BackupFolderDisplay));

    // ----------------------------------------------------------- paramètres

    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string? _logoPath;
    [ObservableProperty] private string _currency = "DA";
    [ObservableProperty] private string _selectedPrinter = DefaultPrinter;

    /// <summary>
    /// Placeholder meaning "no separate label printer"; BuildAsync stores it as a null
    /// LabelPrinterName.
    /// </summary>
    public const string SameAsTickets = "Même imprimante que les tickets";
    /// <summary>
    /// Placeholder meaning "no A4 printer"; BuildAsync stores it as a null A4PrinterName.
    /// </summary>
    public const string NoA4 = "Aucune (documents au format ticket)";

    public ObservableCollection<string> LabelPrinters { get; } = [];
    public ObservableCollection<string> A4Printers { get; } = [];

    [ObservableProperty] private string _selectedLabelPrinter = SameAsTickets;
    [ObservableProperty] private int _labelWidth = 50;
    [ObservableProperty] private string _selectedA4Printer = NoA4;
    [ObservableProperty] private int _ticketWidth = 80;
    [ObservableProperty] private bool _printAutomatically;
    [ObservableProperty] private string _receiptFooter = "";
    [ObservableProperty] private string _sparePartQualitiesText = "";

    // ------------------------------------------------------------ garde-fous de stock

    [ObservableProperty] private bool _lowStockAlerts;
    [ObservableProperty] private bool _expiryEnabled;
    /// <summary>
    /// The numeric settings are edited as text and only parsed and range-checked in BuildAsync, so
    /// a bad value is reported on save instead of being rejected by the binding.
    /// </summary>
    [ObservableProperty] private string _expiryAlertDaysText = "30";
    [ObservableProperty] private bool _blockOutOfStockSales;
    [ObservableProperty] private string _scanDuplicateMsText = "120";

    // ------------------------------------------------------------ sauvegarde

    [ObservableProperty] private bool _autoBackupEnabled;
    [ObservableProperty] private string _autoBackupHoursText = "24";
    [ObservableProperty] private string _backupKeepCountText = "30";
    /// <summary>
    /// Display only; BuildAsync copies the stored settings, so the stored LastBackupAt value is
    /// kept when saving.
    /// </summary>
    [ObservableProperty] private DateTime? _lastBackupAt;

    // ------------------------------------------------------------ licence

    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private bool _licenseValid;
    [ObservableProperty] private string _licenseShop = "—";
    [ObservableProperty] private string _licenseOwner = "—";
    [ObservableProperty] private string _licenseEdition = "—";
    [ObservableProperty] private string _licenseStart = "—";
    [ObservableProperty] private string _licenseExpiry = "—";
    [ObservableProperty] private string _licenseDaysLeft = "—";

    // ------------------------------------------------------------ compte

    [ObservableProperty] private string? _currentPassword;
    [ObservableProperty] private string? _newPassword;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// Reloads everything from storage on each navigation, which discards unsaved edits made on an
    /// earlier visit.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        var settings = await this.settings.GetAsync();
        ShopName = settings.ShopName;
        Address = settings.Address ?? "";
        Phone = settings.Phone ?? "";
        LogoPath = settings.LogoPath;
        Currency = settings.Currency;
        // Each quality goes on its own line; BuildAsync splits on '\n' and trims, which also
        // removes the '\r' of a Windows line break.
        SparePartQualitiesText = string.Join(Environment.NewLine, settings.SparePartQualities);

        Printers.Clear();
        Printers.Add(DefaultPrinter);
        // Printer enumeration runs on the thread pool so the UI thread is not blocked while
        // Windows lists the printers.
        foreach (var name in await Task.Run(() => ReceiptPrinter.AvailablePrinters()))
        {
            Printers.Add(name);
        }

        if (settings.PrinterName is not null && !Printers.Contains(settings.PrinterName))
        {
            // Imprimante configurée mais absente de Windows : on la conserve pour ne pas la perdre silencieusement.
            Printers.Add(settings.PrinterName);
        }

        // A null stored name maps back to the placeholder, matching how BuildAsync writes it.
        SelectedPrinter = settings.PrinterName ?? DefaultPrinter;

        LabelPrinters.Clear();
        LabelPrinters.Add(SameAsTickets);
        A4Printers.Clear();
        A4Printers.Add(NoA4);
        // Skip(1) drops the receipt placeholder, so the label and A4 lists offer the same real
        // printers, including a configured printer that Windows no longer reports.
        foreach (var name in Printers.Skip(1))
        {
            LabelPrinters.Add(name);
            A4Printers.Add(name);
        }

        // A stored label or A4 printer that is not in the list falls back to its placeholder, so
        // the next save stores null for it.
        SelectedLabelPrinter = settings.LabelPrinterName is not null && LabelPrinters.Contains(settings.LabelPrinterName)
            ? settings.LabelPrinterName : SameAsTickets;
        SelectedA4Printer = settings.A4PrinterName is not null && A4Printers.Contains(settings.A4PrinterName)
            ? settings.A4PrinterName : NoA4;
        LabelWidth = settings.LabelWidthMm;

        TicketWidth = settings.TicketWidthMm;
        PrintAutomatically = settings.PrintAutomatically;
        ReceiptFooter = settings.ReceiptFooter;

        LowStockAlerts = settings.LowStockAlerts;
        ExpiryEnabled = settings.ExpiryEnabled;
        ExpiryAlertDaysText = settings.ExpiryAlertDays.ToString();
        BlockOutOfStockSales = settings.BlockOutOfStockSales;
        ScanDuplicateMsText = settings.ScanDuplicateMs.ToString();

        AutoBackupEnabled = settings.AutoBackupEnabled;
        AutoBackupHoursText = settings.AutoBackupHours.ToString();
        BackupKeepCountText = settings.BackupKeepCount.ToString();
        BackupFolder = settings.BackupFolder;
        LastBackupAt = settings.LastBackupAt;

        LoadBackups();
        // The licence check already held by the service is reused; CheckAsync runs only when there
        // is none.
        ShowLicense(license.Current ?? await license.CheckAsync());
    }

    /// <summary>
    /// Rebuilds the list from the files returned by backups.List(), one row per file, in that
    /// order.
    /// </summary>
    private void LoadBackups()
    {
        Backups.Clear();
        foreach (var file in backups.List())
        {
            Backups.Add(new BackupRow(file));
        }
    }

    // ---------------------------------------------------------------- licence

    private void ShowLicense(LicenseCheck check)
    {
        // With no licence data, every detail field shows "—", while the validity flag and message
        // still come from the check.
        LicenseValid = check.IsValid;
        LicenseStatus = check.Message;

        var data = check.Data;
        LicenseShop = data?.ShopName ?? "—";
        LicenseOwner = data?.OwnerName ?? "—";
        LicenseEdition = data?.Edition ?? "—";
        LicenseStart = data?.StartDate.ToString("dd/MM/yyyy") ?? "—";
        LicenseExpiry = data is null ? "—" : data.IsLifetime ? "Licence permanente (à vie)" : data.ExpiryDate.ToString("dd/MM/yyyy");
        // Lifetime licences show "Illimité". Otherwise a null DaysLeft shows "—", and a negative
        // count is clamped, so an expiry 3 days in the past shows "0 jour(s)".
        LicenseDaysLeft = data is not null && data.IsLifetime
            ? "Illimité"
            : check.DaysLeft(clock.GetLocalNow().DateTime) is { } days ? $"{Math.Max(days, 0)} jour(s)" : "—";
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        // The dialog title allows for a licence or a revocation file; both go through ImportAsync.
        var file = Dialogs.OpenFile("Licence BellaNo (*.mclicklic)|*.mclicklic", "Fichier de licence ou de révocation");
        if (file is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var check = await license.ImportAsync(file);
            // The result is shown whether or not it is valid, so an imported revocation updates
            // the displayed status at once.
            ShowLicense(check);
            if (check.IsValid)
            {
                Toasts.Success("Licence importée.");
            }
            else
            {
                Toasts.Warning(check.Message);
            }
        });
    }

    // ---------------------------------------------------------------- compte

    [RelayCommand]
    private Task ChangePasswordAsync() =>
        RunAsync(async () =>
        {
            // Throwing here stops the lambda before the password change is attempted, so nothing
            // is sent to AuthService.
            if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword))
            {
                throw new BusinessException("Saisissez l'ancien et le nouveau mot de passe.");
            }

            if (NewPassword != ConfirmPassword)
            {
                throw new BusinessException("La confirmation ne correspond pas au nouveau mot de passe.");
            }

            await auth.ChangeOwnPasswordAsync(CurrentPassword, NewPassword);
            // The fields are cleared only after ChangeOwnPasswordAsync returns without throwing;
            // on failure the typed values stay.
            CurrentPassword = NewPassword = ConfirmPassword = "";
        }, "Mot de passe modifié.");

    // --------------------------------------------------------------- helpers

    private async Task<ShopSettings?> BuildAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(ShopName))
        {
            return Fail("Le nom du commerce est obligatoire.");
        }

        if (!int.TryParse(ExpiryAlertDaysText, out var expiryDays) || expiryDays is < 0 or > 3650)
        {
            return Fail("Jours d'alerte d'expiration invalides.");
        }

        if (!int.TryParse(ScanDuplicateMsText, out var scanMs) || scanMs is < 0 or > 5000)
        {
            return Fail("Délai anti double-lecture invalide (0 à 5000 ms).");
        }

        if (!int.TryParse(AutoBackupHoursText, out var hours) || hours is < 1 or > 720)
        {
            return Fail("Intervalle de sauvegarde invalide (1 à 720 heures).");
        }

        if (!int.TryParse(BackupKeepCountText, out var keep) || keep is < 1 or > 1000)
        {
            return Fail("Nombre de sauvegardes conservées invalide (1 à 1000).");
        }

        // A JSON round trip makes a separate copy, so the object returned by GetAsync is not
        // changed in place and fields this screen does not edit keep their stored values.
        var settings = JsonSerializer.Deserialize<ShopSettings>(
            JsonSerializer.Serialize(await this.settings.GetAsync()))!;
        settings.ShopName = ShopName.Trim();
        settings.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        settings.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        settings.LogoPath = LogoPath;
        // An empty currency falls back to "DA", the same value the property starts with.
        settings.Currency = string.IsNullOrWhiteSpace(Currency) ? "DA" : Currency.Trim();
        settings.PrinterName = SelectedPrinter == DefaultPrinter ? null : SelectedPrinter;
        settings.TicketWidthMm = TicketWidth;
        settings.LabelPrinterName = SelectedLabelPrinter == SameAsTickets ? null : SelectedLabelPrinter;
        settings.LabelWidthMm = LabelWidth;
        settings.A4PrinterName = SelectedA4Printer == NoA4 ? null : SelectedA4Printer;
        settings.PrintAutomatically = PrintAutomatically;
        settings.ReceiptFooter = ReceiptFooter.Trim();
        settings.LowStockAlerts = LowStockAlerts;
        settings.ExpiryEnabled = ExpiryEnabled;
        settings.ExpiryAlertDays = expiryDays;
        settings.BlockOutOfStockSales = BlockOutOfStockSales;
        settings.ScanDuplicateMs = scanMs;
        settings.AutoBackupEnabled = AutoBackupEnabled;
        settings.AutoBackupHours = hours;
        settings.BackupKeepCount = keep;
        // Whitespace-only is stored as null, which means the internal backup directory.
        settings.BackupFolder = string.IsNullOrWhiteSpace(BackupFolder) ? null : BackupFolder;

        // For example, "Origine\r\nCopie\r\n\r\ncopie" becomes ["Origine", "Copie"]: lines are
        // trimmed, blank ones dropped, and duplicates removed ignoring case, keeping the first
        // spelling.
        var qualities = SparePartQualitiesText.Split('\n')
            .Select(q => q.Trim())
            .Where(q => q.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // This check comes after the copy has been filled in, but on failure the copy is discarded
        // and nothing is saved.
        if (qualities.Count == 0)
        {
            return Fail("Indiquez au moins une qualité de pièce détachée.");
        }

        settings.SparePartQualities = qualities;
        return settings;
    }

    /// <summary>
    /// Sets Error for the form and shows a toast. It returns null so that validation branches can
    /// write "return Fail(...)".
    /// </summary>
    private ShopSettings? Fail(string message)
    {
        Error = message;
        Toasts.Error(message);
        return null;
    }

    [RelayCommand]
    private Task SaveAsync() =>
        RunAsync(async () =>
        {
            var settings = await BuildAsync();
            // Null means validation failed, and Fail has already reported the reason.
            if (settings is null)
            {
                return;
            }

            await this.settings.SaveAsync(settings);
            Toasts.Success("Paramètres enregistrés.");
        });

    [RelayCommand]
    private void BrowseLogo()
    {
        var file = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", "Logo du commerce");
        if (file is null)
        {
            return;
        }

        // Le logo est copié dans le dossier de l'application pour survivre aux déplacements du fichier d'origine.
        var target = Path.Combine(paths.ImagesDir, $"logo_{Guid.NewGuid():N}{Path.GetExtension(file)}");
        File.Copy(file, target);
        LogoPath = target;
    }

    [RelayCommand]
    private void ClearLogo() => LogoPath = null;

    [RelayCommand]
    private Task TestPrintAsync() =>
        RunAsync(async () =>
        {
            var settings = await BuildAsync();
            if (settings is null)
            {
                return;
            }

            // The receipt printer must already be saved before a test print. Other unsaved edits,
            // such as the footer or width, are still passed to Receipt.Test through the built
            // copy.
            if ((await this.settings.GetAsync()).PrinterName != settings.PrinterName)
            {
                Toasts.Warning("Enregistrez les paramètres pour imprimer sur l'imprimante sélectionnée.");
                return;
            }

            // PrintReceiptAsync returns false when nothing was printed, in which case no success
            // toast is shown.
            if (await printer.PrintReceiptAsync(Receipt.Test(settings)))
            {
                Toasts.Success("Ticket de test envoyé à l'imprimante.");
            }
        });

    [RelayCommand]
    private Task OpenCategoriesAsync() => shell.GoAsync(nameof(CategoriesViewModel));

    [RelayCommand]
    private void PickBackupFolder()
    {
        var folder = Dialogs.PickFolder("Dossier des sauvegardes automatiques");
        if (folder is not null)
        {
            BackupFolder = folder;
        }
    }

    [RelayCommand]
    private void ResetBackupFolder() => BackupFolder = null;

    [RelayCommand]
    private Task BackupNowAsync() =>
        RunAsync(async () =>
        {
            // "manuelle" is the tag passed for a backup started by hand; the list is reloaded so
            // the new file appears.
            var file = await backups.CreateBackupAsync("manuelle");
            LoadBackups();
            Toasts.Success($"Sauvegarde créée : {Path.GetFileName(file)}");
        });

    [RelayCommand]
    private async Task ExportUsbAsync()
    {
        var folder = Dialogs.PickFolder("Choisissez la clé USB ou le dossier de destination");
        if (folder is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The destination folder overload writes outside the internal directory, so the backup
            // list is not reloaded.
            var file = await backups.CreateBackupAsync("usb", folder);
            Dialogs.Alert("Sauvegarde exportée", $"La sauvegarde a été copiée et vérifiée :\n{file}", MessageKind.Success);
        });
    }

    [RelayCommand]
    private Task CheckCurrentDatabaseAsync() => CheckIntegrityAsync(paths.DatabasePath, "Base de données actuelle");

    [RelayCommand]
    private async Task CheckFileAsync()
    {
        var file = Dialogs.OpenFile("Sauvegarde BellaNo (*.db)|*.db|Tous les fichiers (*.*)|*.*", "Fichier à vérifier");
        if (file is not null)
        {
            await CheckIntegrityAsync(file, Path.GetFileName(file));
        }
    }

    [RelayCommand]
    private Task CheckBackupAsync(BackupRow row) => CheckIntegrityAsync(row.File.FullName, row.Name);

    /// <summary>
    /// Only the exact string "ok" counts as healthy; any other result is shown to the user as the
    /// description of the damage.
    /// </summary>
    private Task CheckIntegrityAsync(string file, string label) =>
        RunAsync(
            async () =>
            {
                var result = await DatabaseInitializer.IntegrityCheckAsync(file);
                if (result == "ok")
                {
                    Dialogs.Alert("Intégrité vérifiée", $"{label} : aucune anomalie détectée.", MessageKind.Success);
                }
                else
                {
                    Dialogs.Alert("Fichier endommagé", $"{label} : {result}", MessageKind.Danger);
                }
            });

    [RelayCommand]
    private async Task RestoreFileAsync()
    {
        var file = Dialogs.OpenFile("Sauvegarde BellaNo (*.db)|*.db", "Sauvegarde à restaurer");
        if (file is not null)
        {
            await RestoreAsync(file);
        }
    }

    [RelayCommand]
    private Task RestoreBackupAsync(BackupRow row) => RestoreAsync(row.File.FullName);

    /// <summary>
    /// Asks for confirmation, restores through BackupService, then restarts the application; if
    /// RunAsync reports failure, the application keeps running.
    /// </summary>
    private async Task RestoreAsync(string file)
    {
        if (!Dialogs.Confirm(
                "Restaurer une sauvegarde",
                $"Toutes les données actuelles seront remplacées par celles de :\n{Path.GetFileName(file)}\n\n"
                + "Une sauvegarde de sécurité de la base actuelle sera faite automatiquement avant la restauration. L'application redémarrera ensuite.",
                "Restaurer", danger: true))
        {
            return;
        }

        var ok = await RunAsync(() => backups.RestoreAsync(file));
        if (!ok)
        {
            return;
        }

        Dialogs.Alert("Restauration terminée", "Les données ont été restaurées. BellaNo va redémarrer.", MessageKind.Success);
        // The new instance is started before Shutdown, from the current process's own executable
        // path.
        Process.Start(Environment.ProcessPath!);
        System.Windows.Application.Current.Shutdown();
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    /// <summary>
    /// Wraps one backup file for display; the name, date and size are read from the FileInfo each
    /// time they are accessed.
    /// </summary>
    public sealed record BackupRow(FileInfo File)
    {
        public string Name => File.Name;
        /// <summary>
        /// Uses the file's creation time as the displayed backup date.
        /// </summary>
        public DateTime Date => File.CreationTime;
        /// <summary>
        /// Below 1 MiB the size is shown in whole Ko, otherwise in Mo with one decimal. For
        /// example, 524,288 bytes gives "512 Ko" and 3,145,728 bytes gives "3.0 Mo", or "3,0 Mo"
        /// depending on the current culture.
        /// </summary>
        public string Size => File.Length < 1024 * 1024
            ? $"{File.Length / 1024.0:0} Ko"
            : $"{File.Length / 1024.0 / 1024.0:0.0} Mo";
    }
}
