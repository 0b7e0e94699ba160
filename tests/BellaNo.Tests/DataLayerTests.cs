/*
 * Checks the data layer through the Shop harness on a temporary folder. The first start seeds
 * reference rows, and reopening the same folder keeps its data. It also covers owner sign-in with
 * its lockout, document numbers kept per series and per year, and the stock helper that changes a
 * quantity while recording the movement.
 */
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task Database_starts_on_an_empty_folder_with_its_seeds_and_again_without_losing_data()
    {
        using var shop = await Shop.OpenAsync();
        await using (var db = shop.Db())
        {
            Assert.Equal(5, await db.Roles.CountAsync());
            Assert.Equal(5, await db.Units.CountAsync());
            Assert.Equal(3, await db.PaymentMethods.CountAsync());
            Assert.Equal(8, await db.Categories.CountAsync());
            await shop.ProductAsync("Coque A12");
            Assert.Empty(shop.Get<BackupService>().List());
        }
        // Reopening on the first shop's root folder runs initialisation again on existing data.
        // The product's default quantity of 10, the five roles and the single owner must all
        // survive, so a second start neither reseeds nor wipes the data.
        using (var again = await Shop.OpenAsync(root: shop.Paths.Root))
        {
            await using var db = again.Db();
            Assert.Equal(10, (await db.Products.SingleAsync()).Quantity);
            Assert.Equal(5, await db.Roles.CountAsync());
            Assert.Equal(1, await db.Users.CountAsync());
        }
    }

    [Fact]
    public async Task Owner_signs_in_a_wrong_password_is_refused_and_five_failures_lock_the_account()
    {
        using var shop = await Shop.OpenAsync(signIn: false);
        var auth = shop.Get<AuthService>();
        // OpenAsync already created the owner, so asking for a second owner is refused.
        await Assert.ThrowsAsync<BusinessException>(() => auth.CreateOwnerAsync("autre", "", "pass"));

        var owner = await auth.LoginAsync("patron", Shop.OwnerPassword);
        Assert.True(owner.IsOwner);
        Assert.Same(owner, shop.Get<UserSession>().Current);
        auth.Logout();

        // MaxFailedLogins wrong passwords in a row lock the account; after them even the right
        // password is refused, with a message containing bloqué.
        for (var i = 0; i < AuthService.MaxFailedLogins; i++)
            await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("patron", "wrong"));
        var locked = await Assert.ThrowsAsync<BusinessException>(() => auth.LoginAsync("patron", Shop.OwnerPassword));
        Assert.Contains("bloqué", locked.Message);

        // Moving the test clock two minutes on lifts the lock, and the username is still accepted
        // with spaces around it.
        shop.Clock.Now = shop.Clock.Now.AddMinutes(2);
        Assert.Equal("patron", (await auth.LoginAsync(" patron ", Shop.OwnerPassword)).Username);
    }

    [Fact]
    public async Task NextNumber_numbers_each_series_in_sequence_per_year()
    {
        using var shop = await Shop.OpenAsync();
        var now = new DateTime(2026, 5, 1);
        await using var db = shop.Db();
        // A number is the series letter, the year of the given date, then a six-digit counter.
        // Each series counts on its own, and a number handed out before SaveChanges still counts,
        // so the next V after saving is 000003. A new year restarts at 000001.
        Assert.Equal("V2026-000001", await db.NextNumberAsync("V", now));
        Assert.Equal("V2026-000002", await db.NextNumberAsync("V", now));
        Assert.Equal("R2026-000001", await db.NextNumberAsync("R", now));
        await db.SaveChangesAsync();
        Assert.Equal("V2026-000003", await db.NextNumberAsync("V", now));
        Assert.Equal("V2027-000001", await db.NextNumberAsync("V", now.AddYears(1)));
    }

    [Fact]
    public async Task ApplyStock_moves_the_quantity_and_records_the_movement()
    {
        using var shop = await Shop.OpenAsync();
        var product = await shop.ProductAsync("Câble USB-C", quantity: 4);
        var user = shop.Get<UserSession>().Current!;
        await using (var db = shop.Db())
        {
            var tracked = await db.Products.SingleAsync();
            // ApplyStock takes a signed quantity: -1.5 on a stock of 4 leaves 2.5, and the
            // returned movement carries the same -1.5.
            var m = db.ApplyStock(tracked, -1.5m, StockMovementType.Out, user.Id, DateTime.Now, "casse", 60m);
            await db.SaveChangesAsync();
            Assert.Equal(-1.5m, m.Quantity);
        }
        await using var check = shop.Db();
        Assert.Equal(2.5m, (await check.Products.SingleAsync()).Quantity);
        var moves = await check.StockMovements.Where(x => x.ProductId == product.Id).OrderBy(x => x.Id).ToListAsync();
        // The initial quantity was itself recorded as an InitialStock movement, so the movements
        // summed give back the product's stock.
        Assert.Equal([StockMovementType.InitialStock, StockMovementType.Out], moves.Select(x => x.Type));
        Assert.Equal(4m - 1.5m, moves.Sum(x => x.Quantity));
    }
}
