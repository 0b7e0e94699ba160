/*
 * Registers the application's dependencies, all as singletons: the paths object, a clock, a SQLite
 * context factory built from the paths' connection string, and the business services. After the
 * explicit list, it scans the assembly that holds ServiceBase for concrete subclasses and adds any
 * that are not yet registered. A new ServiceBase subclass is therefore resolvable without editing
 * this list. The same collection is returned so calls can be chained.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddClickCore(
        this IServiceCollection services, AppPaths paths, TimeProvider? clock = null)
    {
        services.AddSingleton(paths);
        // A caller-supplied clock replaces TimeProvider.System for every service that takes a
        // TimeProvider.
        services.AddSingleton(clock ?? TimeProvider.System);
        // The factory is registered as a singleton so the singleton services below can take it as
        // a dependency.
        services.AddDbContextFactory<ClickDbContext>(o => o.UseSqlite(paths.ConnectionString),
            ServiceLifetime.Singleton);
        services.AddSingleton<BackupService>();
        services.AddSingleton<DatabaseInitializer>();

        // Services métier enregistrés explicitement, puis découverte automatique de
        // tout autre type dérivé de ServiceBase qui ne serait pas encore enregistré.
        services.AddSingleton<UserSession>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<CatalogService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<SaleService>();
        services.AddSingleton<PurchaseService>();
        services.AddSingleton<CashService>();
        services.AddSingleton<ReportService>();
        services.AddSingleton<ImportService>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<AutoBackupService>();
        // The check runs against the live collection, so types registered above are skipped rather
        // than added a second time.
        foreach (var t in typeof(ServiceBase).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(ServiceBase))))
            if (services.All(d => d.ServiceType != t))
                services.AddSingleton(t);
        return services;
    }
}
