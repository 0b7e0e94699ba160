/*
 * Starts the desktop application. It sets French formatting for every view, builds the service
 * container, shows the main window, and then runs the rest of start-up in order: database
 * initialisation, a first automatic backup, a timer that checks for backups every 30 minutes, and
 * finally the main view model's start. Any exception in those steps is logged as critical, shown
 * in a message box, and ends the application with exit code 1. A backup failure of one of the
 * listed kinds only adds a log entry and a warning toast, and the program keeps running.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Desktop.ViewModels;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Desktop;

/// <summary>Démarrage : services, base de données, sauvegarde automatique, puis l'écran de licence ou de connexion.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned once in OnStartup, before the main window is created. It is null until then.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Held for the life of the application. Nothing here ever stops it.
    /// </summary>
    private DispatcherTimer? _backupTimer;

    /// <summary>
    /// Only the steps inside the try block are caught. An exception thrown earlier, while the
    /// container is being built, is not handled here.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Les StringFormat des vues (Run compris) suivent la langue des éléments : montants et dates en français.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("fr-FR")));
        FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("fr-FR")));
        base.OnStartup(e);
        var paths = new AppPaths();
        // Log files follow the {Date} file name pattern under the logs folder. Entity Framework
        // Core categories are raised to Warning, so its routine messages stay out of the files.
        var services = new ServiceCollection().AddClickCore(paths)
            .AddLogging(b => b.AddFile(Path.Combine(paths.LogsDir, "bellano-{Date}.log"),
                levelOverrides: new Dictionary<string, LogLevel> { ["Microsoft.EntityFrameworkCore"] = LogLevel.Warning }));
        // Singletons give one shared instance for the whole run. For example, the point-of-sale
        // view model keeps its state when the user moves between screens.
        services.AddSingleton<Toasts>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<Navigator>();
        services.AddSingleton<ReceiptPrinter>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<PosViewModel>();
        // These view models are transient, so each request gets a fresh instance and an editor
        // never starts with a previous dialog's data.
        foreach (var type in new[]
                 {
                     typeof(SetupViewModel), typeof(LoginViewModel), typeof(HomeViewModel), typeof(RepairsViewModel),
                     typeof(PhonesViewModel), typeof(ProductsViewModel), typeof(StockViewModel), typeof(PurchasesViewModel),
                     typeof(SuppliersViewModel), typeof(CustomersViewModel), typeof(ReportsViewModel), typeof(EmployeesViewModel),
                     typeof(HistoryViewModel), typeof(CashRegisterViewModel), typeof(SettingsViewModel), typeof(CategoriesViewModel),
                     typeof(CashCloseViewModel), typeof(CategoryEditorViewModel), typeof(ImportProductsViewModel),
                     typeof(PartyEditorViewModel), typeof(PhoneEditorViewModel), typeof(ProductEditorViewModel),
                     typeof(PurchaseEditorViewModel), typeof(RepairEditorViewModel), typeof(RepairPartPickerViewModel),
                     typeof(RepairPaymentViewModel), typeof(ReturnViewModel), typeof(RoleEditorViewModel),
                     typeof(SaleDetailViewModel), typeof(StockMovementViewModel), typeof(UserEditorViewModel),
                 })
            services.AddTransient(type);
        Services = services.BuildServiceProvider();

        // The window is shown before initialisation, so it is already visible while the database
        // is prepared.
        var main = Services.GetRequiredService<MainViewModel>();
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        try
        {
            // Order matters: the database must be ready before a backup copies it, and both steps
            // finish before the main view model starts.
            await Services.GetRequiredService<DatabaseInitializer>().InitializeAsync();
            await RunAutoBackupAsync();
            // The timer fires on the UI dispatcher. Each tick only asks the backup service to run
            // if a backup is due, so most ticks do nothing.
            _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            _backupTimer.Tick += async (_, _) => await RunAutoBackupAsync();
            _backupTimer.Start();
            await main.StartAsync();
        }
        catch (Exception ex)
        {
            Services.GetRequiredService<ILogger<App>>().LogCritical(ex, "Démarrage impossible");
            MessageBox.Show("BellaNo ne peut pas démarrer :\n\n" + ex.Message, "BellaNo", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>Sauvegarde automatique quand l'intervalle réglé est écoulé ; un échec est signalé sans arrêter le programme.</summary>
    private static async Task RunAutoBackupAsync()
    {
        // Only these exception types are caught and reported. Any other type is not handled by
        // this method.
        try { await Services.GetRequiredService<AutoBackupService>().RunIfDueAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                                   or SqliteException or BusinessException)
        {
            Services.GetRequiredService<ILogger<App>>().LogError(ex, "Sauvegarde automatique");
            Services.GetRequiredService<Toasts>().Warning("Sauvegarde automatique impossible : " + ex.Message);
        }
    }
}
