using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BellaNo.Tests;

/// <summary>A clock the test moves by hand; local time is UTC so dates read the same everywhere.</summary>
public sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    /// <summary>How far each reading moves the clock on, as a real clock does between two reads.</summary>
    public TimeSpan Step { get; set; }
    public override DateTimeOffset GetUtcNow() => Now += Step;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>The services joined as the program joins them, on a fresh data folder.</summary>
public sealed class Shop : IDisposable
{
    public const string OwnerPassword = "secret";

    public AppPaths Paths { get; }
    public TestClock Clock { get; } = new(new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero));
    public ServiceProvider Services { get; }

    private readonly bool _ownsFolder;

    private Shop(string? root)
    {
        _ownsFolder = root is null;
        Paths = new AppPaths(root ?? Path.Combine(Path.GetTempPath(), "bellano-tests", Guid.NewGuid().ToString("N")));
        Services = new ServiceCollection().AddClickCore(Paths, Clock).BuildServiceProvider();
    }

    /// <summary>An initialised shop whose owner is signed in (unless <paramref name="signIn"/> is false).</summary>
    public static async Task<Shop> OpenAsync(bool signIn = true, string? root = null, bool withOwner = true)
    {
        var shop = new Shop(root);
        await shop.Get<DatabaseInitializer>().InitializeAsync();
        var auth = shop.Get<AuthService>();
        if (withOwner && !await auth.HasOwnerAsync()) await auth.CreateOwnerAsync("patron", "Le patron", OwnerPassword);
        if (withOwner && signIn) await auth.LoginAsync("patron", OwnerPassword);
        return shop;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public ClickDbContext Db() => Get<IDbContextFactory<ClickDbContext>>().CreateDbContext();

    /// <summary>A product with stock, created through the catalogue.</summary>
    public Task<Product> ProductAsync(string name, decimal price = 100, decimal quantity = 10, decimal cost = 60,
        ProductKind kind = ProductKind.Accessory, string[]? barcodes = null, PackBarcode[]? packs = null) =>
        Get<CatalogService>().CreateProductAsync(new ProductInput
        {
            Name = name, Kind = kind, SalePrice = price, PurchasePrice = cost, InitialQuantity = quantity,
            Barcodes = barcodes ?? [], PackBarcodes = packs ?? [],
        });

    /// <summary>Signs in a new employee holding only <paramref name="rights"/>.</summary>
    public async Task<User> EmployeeAsync(string name, Permission rights, decimal maxDiscount = 0)
    {
        var auth = Get<AuthService>();
        if (Get<UserSession>().Current?.IsOwner != true) await auth.LoginAsync("patron", OwnerPassword);
        await auth.SaveUserAsync(null, new UserInput(name, name, "pass1234", null, rights, maxDiscount, true));
        return await auth.LoginAsync(name, "pass1234");
    }

    public async Task<int> PaymentMethodAsync(PaymentKind kind) =>
        (await Get<SaleService>().PaymentMethodsAsync()).First(m => m.Kind == kind).Id;

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        if (_ownsFolder)
            try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}
