using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class AdminTests
{
    /// <summary>
    /// Every sale in these tests is paid by card, so cash amounts never enter the figures checked
    /// below.
    /// </summary>
    private static async Task<Sale> SellAsync(Shop shop, Product product, decimal quantity)
    {
        var cart = new Cart();
        cart.Add(product, quantity);
        return await shop.Get<SaleService>().CompleteAsync(cart.ToRequest(await shop.PaymentMethodAsync(PaymentKind.Card), 0));
    }

    [Fact]
    public async Task A_report_counts_sales_returns_and_cancellations_ranks_products_and_hides_profit_without_the_right()
    {
        using var shop = await Shop.OpenAsync();
        await shop.Get<CashService>().OpenAsync(0);
        var coque = await shop.ProductAsync("Coque", price: 100, cost: 40);
        var cable = await shop.ProductAsync("Câble", price: 300, cost: 100);
        // Coque 5 × 100 = 500, then Câble 1 × 300 = 300 and 2 × 300 = 600, giving 1400 gross
        // before any return or cancellation.
        var first = await SellAsync(shop, coque, 5);
        var second = await SellAsync(shop, cable, 1);
        await SellAsync(shop, cable, 2);
        var sales = shop.Get<SaleService>();
        await sales.ReturnAsync(new ReturnRequest(first.Id, [new ReturnRequestLine(first.Lines[0].Id, 1, true)], ReturnType.Refund, "défaut", PaymentKind.Card));
        // The expected figures count the cancelled sale's 300 with the refunds: 100 returned plus
        // 300 cancelled makes 400, and it leaves the sales count at 2.
        await sales.CancelAsync(second.Id, "erreur");
        var today = ReportPeriod.For(PeriodKind.Today, shop.Clock.Now.DateTime);

        var report = await shop.Get<ReportService>().BuildAsync(today);

        Assert.Equal((2, 1, 1), (report.SalesCount, report.ReturnsCount, report.CancellationsCount));
        Assert.Equal((1400m, 400m, 1000m), (report.GrossSales, report.Refunds, report.NetRevenue));
        // The 1000 net covers 4 coques and 2 câbles still sold, so profit is 1000 - 160 - 200 =
        // 640.
        Assert.Equal(1000m - 4 * 40 - 2 * 100, report.GrossProfit);
        // Coque (4 units, 400) comes before Câble (2 units, 600), so the ranking follows quantity
        // rather than revenue.
        Assert.Equal([("Coque", 4m, 400m), ("Câble", 2m, 600m)], report.TopProducts.Select(p => (p.Name, p.Quantity, p.Revenue)));

        // The rebuilt report below is for an employee holding only the Reports right.
        await shop.EmployeeAsync("analyste", Permission.Reports);
        var hidden = await shop.Get<ReportService>().BuildAsync(today);
        // Revenue stays visible while profit and cost become null; per-product profit becomes 0
        // rather than null.
        Assert.Equal((1000m, (decimal?)null, (decimal?)null), (hidden.NetRevenue, hidden.GrossProfit, hidden.CostOfGoods));
        Assert.All(hidden.TopProducts, p => Assert.Equal(0m, p.Profit));
    }

    [Fact]
    public async Task The_dashboard_of_a_user_without_the_reports_right_shows_only_their_own_sales()
    {
        using var shop = await Shop.OpenAsync();
        await shop.Get<CashService>().OpenAsync(0);
        var product = await shop.ProductAsync("Coque", price: 100, quantity: 20);
        await SellAsync(shop, product, 3);
        await shop.EmployeeAsync("vendeur", Permission.Sales);
        // The owner sold 3 × 100 before the employee signed in, so the employee's own view must
        // show only this 100.
        var own = await SellAsync(shop, product, 1);

        var mine = await shop.Get<ReportService>().DashboardAsync();
        Assert.Equal((true, 100m, 1, (decimal?)null), (mine.OwnSalesOnly, mine.TodayRevenue, mine.TodaySales, mine.TodayProfit));
        Assert.Equal([own.Number], mine.RecentSales.Select(s => s.Number));

        await shop.Get<AuthService>().LoginAsync("patron", Shop.OwnerPassword);
        var all = await shop.Get<ReportService>().DashboardAsync();
        Assert.Equal((false, 400m, 2), (all.OwnSalesOnly, all.TodayRevenue, all.TodaySales));
        // The last entry of the seven-day series is today: 300 + 100.
        Assert.Equal(400m, all.Last7Days[^1].Revenue);
    }

    [Fact]
    public async Task A_user_saved_with_a_role_and_rights_signs_in_and_is_refused_what_they_leave_out()
    {
        using var shop = await Shop.OpenAsync();
        var auth = shop.Get<AuthService>();
        var role = await auth.SaveRoleAsync(null, "Vendeur atelier", Permission.Sales | Permission.Repairs);
        await auth.SaveUserAsync(null, new UserInput("amine", "Amine", "1234", role.Id, role.Permissions, 0, true));

        var user = await auth.LoginAsync("amine", "1234");
        Assert.Equal((role.Id, "Vendeur atelier"), (user.RoleId!.Value, user.Role!.Name));
        await shop.Get<RepairService>().SearchAsync();
        // Sales and Repairs grant repair search only; stock, purchases and user management must
        // all be refused.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => shop.Get<StockService>().HistoryAsync());
        await Assert.ThrowsAsync<PermissionDeniedException>(() => shop.Get<PurchaseService>().ListAsync(DateTime.MinValue, DateTime.MaxValue));
        await Assert.ThrowsAsync<PermissionDeniedException>(() => auth.ListUsersAsync());
        // A wrong PIN is a business error, not a permission error.
        await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("amine", "4321"));
    }

    [Fact]
    public async Task The_owner_cannot_be_deactivated_and_a_predefined_role_cannot_be_deleted()
    {
        using var shop = await Shop.OpenAsync();
        var auth = shop.Get<AuthService>();
        var owner = shop.Get<UserSession>().Current!;
        // The final false asks to deactivate the owner, which must be refused.
        await Assert.ThrowsAsync<BusinessException>(() => auth.SaveUserAsync(owner.Id, new UserInput("patron", "Le patron", "", null, Permission.None, 0, false)));
        var roles = await auth.ListRolesAsync();
        await Assert.ThrowsAsync<BusinessException>(() => auth.DeleteRoleAsync(roles.First(r => r.Name == "Caissier").Id));

        var custom = await auth.SaveRoleAsync(null, "Stagiaire", Permission.Sales);
        await auth.DeleteRoleAsync(custom.Id);
        Assert.Equal(roles.Count, (await auth.ListRolesAsync()).Count);
    }

    [Fact]
    public async Task Settings_with_a_bad_ticket_width_are_refused_and_a_good_save_is_read_back()
    {
        using var shop = await Shop.OpenAsync();
        var settings = shop.Get<SettingsService>();
        var s = await settings.GetAsync();
        // 70 mm is refused while 58 mm is accepted.
        s.TicketWidthMm = 70;
        await Assert.ThrowsAsync<BusinessException>(() => settings.SaveAsync(s));
        s.TicketWidthMm = 58;
        s.ShopName = "Phone Center";
        s.SparePartQualities = ["OLED", "Incell"];
        await settings.SaveAsync(s);

        // Reopening on the same root checks that the settings come back from disk, not from
        // memory.
        using var again = await Shop.OpenAsync(root: shop.Paths.Root);
        var read = await again.Get<SettingsService>().GetAsync();
        Assert.Equal(("Phone Center", 58, "OLED|Incell"), (read.ShopName, read.TicketWidthMm, string.Join('|', read.SparePartQualities)));
    }

    [Fact]
    public async Task A_backup_is_made_listed_pruned_and_restored_over_changed_data()
    {
        using var shop = await Shop.OpenAsync();
        var backups = shop.Get<BackupService>();
        await shop.ProductAsync("Avant");
        var saved = await backups.CreateBackupAsync();
        await backups.CreateBackupAsync();
        await backups.CreateBackupAsync();
        Assert.Equal(3, backups.List().Count);
        backups.Prune(2);
        Assert.Equal(2, backups.List().Count);
        // After pruning to two, the oldest remaining backup is restored, so the earlier path is
        // not reused.
        saved = backups.List()[^1].FullName;

        await shop.ProductAsync("Après");
        await backups.RestoreAsync(saved);

        await using var db = shop.Db();
        Assert.Equal(["Avant"], await db.Products.Select(p => p.Name).ToListAsync());
        // Restoring first keeps a copy of the current data as its own backup.
        Assert.Contains(backups.List(), f => f.Name.Contains("avant-restauration"));
    }

    [Fact]
    public async Task Restoring_a_sqlite_file_without_the_programs_tables_is_refused()
    {
        using var shop = await Shop.OpenAsync();
        var other = Path.Combine(shop.Paths.Root, "autre.db");
        // Pooling is off so the file is closed once this block ends.
        await using (var conn = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // A Sales table alone does not make the file one of this program's databases.
            cmd.CommandText = "CREATE TABLE Sales (Id INTEGER); CREATE TABLE Notes (Text TEXT);";
            await cmd.ExecuteNonQueryAsync();
        }
        await shop.ProductAsync("Coque");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => shop.Get<BackupService>().RestoreAsync(other));
        Assert.Contains("BellaNo", refused.Message);
        await using var db = shop.Db();
        // The refused restore must leave the current data untouched.
        Assert.Equal(1, await db.Products.CountAsync());
    }

    [Fact]
    public async Task The_automatic_backup_runs_only_when_due()
    {
        using var shop = await Shop.OpenAsync();
        var auto = shop.Get<AutoBackupService>();
        Assert.NotNull(await auto.RunIfDueAsync());
        // At 23 hours no backup is due; at 25 hours one is.
        shop.Clock.Now = shop.Clock.Now.AddHours(23);
        Assert.Null(await auto.RunIfDueAsync());
        shop.Clock.Now = shop.Clock.Now.AddHours(2);
        Assert.NotNull(await auto.RunIfDueAsync());
        Assert.Equal(2, shop.Get<BackupService>().List().Count);
    }

    [Fact]
    public async Task The_reset_keeps_products_and_customers_and_empties_sales_and_stock()
    {
        using var shop = await Shop.OpenAsync();
        await shop.Get<CashService>().OpenAsync(0);
        var product = await shop.ProductAsync("Coque", quantity: 8);
        await shop.Get<CatalogService>().SaveCustomerAsync(null, new PartyInput("Karim", null, null, null, true));
        await SellAsync(shop, product, 2);
        await shop.Get<RepairService>().CreateAsync(new RepairInput { CustomerName = "Nadia", CustomerPhone = "0661", Brand = "Oppo", Model = "A5", Issue = "Batterie" });

        var backup = await shop.Get<AdminService>().ResetActivityAsync();

        Assert.True(File.Exists(backup));
        await using var db = shop.Db();
        // Products survive with quantity reset to zero, and customers survive as well.
        Assert.Equal((0m, 2), ((await db.Products.SingleAsync()).Quantity, await db.Customers.CountAsync()));
        Assert.False(await db.Sales.AnyAsync() || await db.StockMovements.AnyAsync() || await db.Repairs.AnyAsync() || await db.CashSessions.AnyAsync());
        Assert.Equal("Remise à zéro de l'activité", (await db.AuditEntries.SingleAsync()).Action);
    }
}
