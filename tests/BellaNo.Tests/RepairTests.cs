/*
 * Tests the repair workflow through RepairService on a shop holding a screen part priced 2000, at
 * cost 1200, with 3 in stock. It covers deposits with customer reuse and numbering, and parts that
 * move stock and the total. Payments need a Ready repair and an open till for cash, and delivery
 * needs a zero balance. Cancellation and the dashboard counts are also checked.
 */
using BellaNo.Application;
using BellaNo.Domain;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class RepairTests
{
    /// <summary>
    /// A deposit for one customer and device; callers vary the phone number where they need
    /// separate deposits.
    /// </summary>
    private static RepairInput Deposit(string phone = "0550 11 22 33") => new()
    {
        CustomerName = "Karim", CustomerPhone = phone, Brand = "Samsung", Model = "A12", Issue = "Écran cassé", Imei = "490154203237518",
    };

    /// <summary>
    /// The test that calls this owns the returned shop and disposes it; the screen is the only part
    /// used.
    /// </summary>
    private static async Task<(Shop Shop, RepairService Repairs, Product Screen)> OpenAsync()
    {
        var shop = await Shop.OpenAsync();
        var screen = await shop.ProductAsync("Écran A12", price: 2000, quantity: 3, cost: 1200, kind: ProductKind.Part);
        return (shop, shop.Get<RepairService>(), screen);
    }

    /// <summary>
    /// Current stock of a product, read back from the catalogue.
    /// </summary>
    private static async Task<decimal> StockAsync(Shop shop, Product p) => (await shop.Get<CatalogService>().GetProductAsync(p.Id))!.Quantity;

    [Fact]
    public async Task A_deposit_creates_the_customer_once_and_numbers_the_repair()
    {
        var (shop, repairs, _) = await OpenAsync();
        using var _ = shop;
        var first = await repairs.CreateAsync(Deposit());
        // Same phone with another name: the second deposit reuses the first customer, whose name
        // stays Karim. Numbers run as REP, then the year, then a six-digit counter.
        var second = await repairs.CreateAsync(Deposit() with { CustomerName = "Karim B." });
        Assert.Equal(("REP2026-000001", "REP2026-000002"), (first.Number, second.Number));
        Assert.Equal((RepairStatus.Received, first.CustomerId), (first.Status, second.CustomerId));
        await using var db = shop.Db();
        Assert.Equal("Karim", (await db.Customers.SingleAsync()).Name);
        // Changing only the IMEI's last digit gets the deposit refused.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.CreateAsync(Deposit() with { Imei = "490154203237519" }));
    }

    [Fact]
    public async Task A_part_lowers_stock_and_raises_the_total_and_removing_it_restores_both()
    {
        var (shop, repairs, screen) = await OpenAsync();
        using var _ = shop;
        var repair = await repairs.CreateAsync(Deposit());
        await repairs.SetLaborAsync(repair.Id, 1500);
        var part = await repairs.AddPartAsync(repair.Id, screen.Id, 1);
        // The total is labor plus parts, 1500 + 2000 = 3500, and using the part drops stock from 3
        // to 2. Asking for 5 more is refused with only 2 left.
        Assert.Equal((3500m, 2m), ((await repairs.GetAsync(repair.Id))!.Total, await StockAsync(shop, screen)));
        await Assert.ThrowsAsync<BusinessException>(() => repairs.AddPartAsync(repair.Id, screen.Id, 5));

        await repairs.RemovePartAsync(repair.Id, part.Id);
        var after = (await repairs.GetAsync(repair.Id))!;
        // Removing the part returns its unit to stock, and the total falls back to the labor
        // alone.
        Assert.Equal((1500m, 0m, 3m), (after.Total, after.PartsTotal, await StockAsync(shop, screen)));
        Assert.Empty(after.Parts);
    }

    [Fact]
    public async Task Payment_waits_for_a_ready_repair_and_its_balance_and_delivery_waits_for_full_payment()
    {
        var (shop, repairs, screen) = await OpenAsync();
        using var _ = shop;
        var card = await shop.PaymentMethodAsync(PaymentKind.Card);
        var cash = await shop.PaymentMethodAsync(PaymentKind.Cash);
        var repair = await repairs.CreateAsync(Deposit());
        await repairs.AddPartAsync(repair.Id, screen.Id, 1);
        // With no labor the total is the part's 2000, and a payment is refused while the repair is
        // not Ready.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.AddPaymentAsync(repair.Id, 500, card));

        await repairs.SetStatusAsync(repair.Id, RepairStatus.Ready);
        // 2500 is more than the 2000 balance and is refused. Cash is refused while the till is
        // closed; card is accepted.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.AddPaymentAsync(repair.Id, 2500, card));
        await Assert.ThrowsAsync<BusinessException>(() => repairs.AddPaymentAsync(repair.Id, 500, cash));
        await repairs.AddPaymentAsync(repair.Id, 500, card);
        // After a payment the labor can no longer change, and delivery waits for the remaining
        // 1500.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.SetLaborAsync(repair.Id, 100));
        await Assert.ThrowsAsync<BusinessException>(() => repairs.DeliverAsync(repair.Id));

        await shop.Get<CashService>().OpenAsync(0);
        await repairs.AddPaymentAsync(repair.Id, 1500, cash);
        await repairs.DeliverAsync(repair.Id);
        var done = (await repairs.GetAsync(repair.Id))!;
        Assert.Equal((RepairStatus.Delivered, 0m, 2), (done.Status, done.Balance, done.Payments.Count));
        // The 1500 cash payment is tied to the opened till session and counted there among cash
        // sales.
        Assert.Equal(1500m, (await shop.Get<CashService>().SummaryAsync(done.Payments.Single(p => p.Amount == 1500).CashSessionId!.Value)).CashSales);
    }

    [Fact]
    public async Task Cancelling_returns_the_parts_is_refused_after_a_payment_and_a_closed_repair_refuses_changes()
    {
        var (shop, repairs, screen) = await OpenAsync();
        using var _ = shop;
        var paid = await repairs.CreateAsync(Deposit());
        await repairs.AddPartAsync(paid.Id, screen.Id, 1);
        await repairs.SetStatusAsync(paid.Id, RepairStatus.Ready);
        await repairs.AddPaymentAsync(paid.Id, 100, await shop.PaymentMethodAsync(PaymentKind.Card));
        // A repair that has taken a payment cannot be cancelled.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.CancelAsync(paid.Id, "client absent"));

        var repair = await repairs.CreateAsync(Deposit("0661"));
        await repairs.AddPartAsync(repair.Id, screen.Id, 1);
        Assert.Equal(1m, await StockAsync(shop, screen));
        // A blank reason is refused. A real one cancels the repair and returns the part, bringing
        // stock from 1 back to 2.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.CancelAsync(repair.Id, " "));
        await repairs.CancelAsync(repair.Id, "pièce introuvable");
        Assert.Equal(2m, await StockAsync(shop, screen));

        // The cancelled repair refuses status changes and edits, and the paid repair, still owing
        // 1900, cannot be set to Delivered.
        await Assert.ThrowsAsync<BusinessException>(() => repairs.SetStatusAsync(repair.Id, RepairStatus.InProgress));
        await Assert.ThrowsAsync<BusinessException>(() => repairs.UpdateAsync(repair.Id, Deposit("0661")));
        await Assert.ThrowsAsync<BusinessException>(() => repairs.SetStatusAsync(paid.Id, RepairStatus.Delivered));
    }

    [Fact]
    public async Task The_dashboard_counts_open_ready_and_delivered_today_repairs()
    {
        var (shop, repairs, _) = await OpenAsync();
        using var __ = shop;
        var card = await shop.PaymentMethodAsync(PaymentKind.Card);
        var ids = new List<int>();
        for (var i = 0; i < 5; i++) ids.Add((await repairs.CreateAsync(Deposit($"05{i}"))).Id);
        await repairs.SetStatusAsync(ids[1], RepairStatus.WaitingPart);
        await repairs.SetStatusAsync(ids[2], RepairStatus.Ready);
        await repairs.CancelAsync(ids[3], "abandon");
        await repairs.SetLaborAsync(ids[4], 800);
        await repairs.SetStatusAsync(ids[4], RepairStatus.Ready);
        await repairs.AddPaymentAsync(ids[4], 800, card);
        await repairs.DeliverAsync(ids[4]);

        // Of five repairs, the Received and WaitingPart ones are open, one is Ready, the cancelled
        // one is not counted, and one was delivered today: (2, 1, 1). A day later that delivery no
        // longer counts as today's.
        Assert.Equal((2, 1, 1), await repairs.DashboardAsync());
        shop.Clock.Now = shop.Clock.Now.AddDays(1);
        Assert.Equal((2, 1, 0), await repairs.DashboardAsync());
    }
}
