/*
 * Tests purchase invoices and the parties around them through the shop's services. A purchase
 * raises stock, updates cost and supplier on products, and registers one phone unit per IMEI.
 * Admin edits and deletions of invoices move stock by the difference, while invoices holding
 * phones cannot be edited or deleted. Suppliers and customers with history cannot be deleted, and
 * a customer's history leaves out cancelled sales.
 */
using BellaNo.Application;
using BellaNo.Domain;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class PurchaseTests
{
    /// <summary>
    /// Fixed invoice date in 2026, the year the purchase numbers carry.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// A phone unit carrying only its first IMEI, which is all the purchase lines here need.
    /// </summary>
    private static PhoneUnitInput Phone(string imei) => new() { Imei1 = imei };

    [Fact]
    public async Task A_purchase_with_plain_lines_and_a_phone_line_numbers_raises_stock_sets_costs_and_registers_the_phones()
    {
        using var shop = await Shop.OpenAsync();
        var supplier = await shop.Get<CatalogService>().SaveSupplierAsync(null, new PartyInput("Grossiste Alger", null, null, null, true));
        var coque = await shop.ProductAsync("Coque", quantity: 5, cost: 60);
        var cable = await shop.ProductAsync("Câble", quantity: 0, cost: 80);
        var model = await shop.ProductAsync("Redmi 13", price: 25000, quantity: 0, kind: ProductKind.Phone);

        // Each line gives product, quantity, unit cost and optional phone units; a plain line may
        // pass an empty unit list.
        var purchase = await shop.Get<PurchaseService>().CreateAsync(new PurchaseRequest(supplier.Id, "F-77", Day, null,
        [
            new(coque.Id, 10, 55), new(cable.Id, 4, 90, []),
            new(model.Id, 2, 20000, [Phone("490154203237518"), Phone("356938035643809")]),
        ]));

        // The total is the sum of quantity times cost: 10×55 + 4×90 + 2×20000 = 550 + 360 + 40000
        // = 40910. The number uses series A and the invoice year.
        Assert.Equal(("A2026-000001", 40910m), (purchase.Number, purchase.Total));
        var catalog = shop.Get<CatalogService>();
        var bought = (await catalog.GetProductAsync(coque.Id))!;
        // The coque goes from 5 to 15, its purchase price becomes the new cost of 55, and its
        // supplier becomes the invoice's supplier.
        Assert.Equal((15m, 55m, supplier.Id), (bought.Quantity, bought.PurchasePrice, bought.SupplierId!.Value));
        Assert.Equal(4m, (await catalog.GetProductAsync(cable.Id))!.Quantity);
        Assert.Equal(2m, (await catalog.GetProductAsync(model.Id))!.Quantity);
        var phones = await shop.Get<PhoneService>().SearchAsync(productId: model.Id);
        // Each registered phone keeps the invoice, its unit cost and the supplier, and takes the
        // model's sale price of 25000 as its own.
        Assert.All(phones, p => Assert.Equal((purchase.Id, 20000m, 25000m, supplier.Id), (p.PurchaseId!.Value, p.PurchasePrice, p.SalePrice, p.SupplierId!.Value)));
        Assert.Equal(2, phones.Count);
    }

    [Fact]
    public async Task A_phone_line_whose_imei_count_differs_from_its_quantity_is_refused()
    {
        using var shop = await Shop.OpenAsync();
        var model = await shop.ProductAsync("Redmi 13", quantity: 0, kind: ProductKind.Phone);
        // Quantity 2 with a single IMEI: the line is refused and nothing is stocked, so the model
        // stays at 0.
        var request = new PurchaseRequest(null, null, Day, null, [new(model.Id, 2, 20000, [Phone("490154203237518")])]);
        var refused = await Assert.ThrowsAsync<BusinessException>(() => shop.Get<PurchaseService>().CreateAsync(request));
        Assert.Contains("IMEI", refused.Message);
        Assert.Equal(0m, (await shop.Get<CatalogService>().GetProductAsync(model.Id))!.Quantity);
    }

    [Fact]
    public async Task Editing_an_invoice_corrects_stock_by_the_difference_and_deleting_it_takes_its_stock_back()
    {
        using var shop = await Shop.OpenAsync();
        var product = await shop.ProductAsync("Coque", quantity: 5);
        var purchase = await shop.Get<PurchaseService>().CreateAsync(new PurchaseRequest(null, null, Day, null, [new(product.Id, 10, 50)]));
        var admin = shop.Get<AdminService>();
        var catalog = shop.Get<CatalogService>();

        // The edit replaces 10 units at 50 with 7 at 52. The total becomes 7×52 = 364, stock moves
        // by the difference (5 + 10 − 3 = 12), and the purchase price follows to 52.
        var edited = await admin.UpdatePurchaseAsync(purchase.Id, new PurchaseRequest(null, "F-1", Day, null, [new(product.Id, 7, 52)]));
        Assert.Equal((364m, 12m, 52m), (edited.Total, (await catalog.GetProductAsync(product.Id))!.Quantity, (await catalog.GetProductAsync(product.Id))!.PurchasePrice));

        // Deleting takes the invoice's 7 units back out, returning to the 5 created with the
        // product, and removes the invoice row.
        await admin.DeletePurchaseAsync(purchase.Id);
        Assert.Equal(5m, (await catalog.GetProductAsync(product.Id))!.Quantity);
        await using var db = shop.Db();
        Assert.False(await db.Purchases.AnyAsync());
    }

    [Fact]
    public async Task An_invoice_holding_phones_can_be_neither_edited_nor_deleted()
    {
        using var shop = await Shop.OpenAsync();
        var model = await shop.ProductAsync("Redmi 13", quantity: 0, kind: ProductKind.Phone);
        var purchase = await shop.Get<PurchaseService>().CreateAsync(new PurchaseRequest(null, null, Day, null, [new(model.Id, 1, 20000, [Phone("490154203237518")])]));
        var admin = shop.Get<AdminService>();
        // Once an invoice has registered phones, both edit and delete are refused, and the phone's
        // unit stays in stock.
        await Assert.ThrowsAsync<BusinessException>(() => admin.UpdatePurchaseAsync(purchase.Id, new PurchaseRequest(null, null, Day, null, [new(model.Id, 1, 1)])));
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeletePurchaseAsync(purchase.Id));
        Assert.Equal(1m, (await shop.Get<CatalogService>().GetProductAsync(model.Id))!.Quantity);
    }

    [Fact]
    public async Task Parties_with_history_cannot_be_deleted_others_can_and_a_deleted_suppliers_products_are_detached()
    {
        using var shop = await Shop.OpenAsync();
        var catalog = shop.Get<CatalogService>();
        var admin = shop.Get<AdminService>();
        var used = await catalog.SaveSupplierAsync(null, new PartyInput("Avec achats", null, null, null, true));
        var unused = await catalog.SaveSupplierAsync(null, new PartyInput("Sans achat", null, null, null, true));
        var product = await shop.ProductAsync("Coque");
        await catalog.UpdateProductAsync(product.Id, new ProductInput { Name = "Coque", SalePrice = 100, PurchasePrice = 60, SupplierId = unused.Id });
        await shop.Get<PurchaseService>().CreateAsync(new PurchaseRequest(used.Id, null, Day, null, [new(product.Id, 1, 60)]));

        // The supplier named on a purchase cannot be deleted. The supplier only linked to the
        // product can be deleted, and the product is then left with no supplier.
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeleteSupplierAsync(used.Id));
        await admin.DeleteSupplierAsync(unused.Id);
        Assert.Equal([used.Id], (await catalog.ListSuppliersAsync(true)).Select(s => s.Id));
        await using (var db = shop.Db()) Assert.Null((await db.Products.SingleAsync()).SupplierId);

        var buyer = await catalog.SaveCustomerAsync(null, new PartyInput("Karim", "0550", null, null, true));
        var stranger = await catalog.SaveCustomerAsync(null, new PartyInput("Nadia", null, null, null, true));
        // A till must be open for the sale that gives the buyer a history; the customer never sold
        // to can be deleted.
        await shop.Get<CashService>().OpenAsync(0);
        var cart = new Cart { CustomerId = buyer.Id };
        cart.Add(product, 1);
        await shop.Get<SaleService>().CompleteAsync(cart.ToRequest(await shop.PaymentMethodAsync(PaymentKind.Card), 0));
        await Assert.ThrowsAsync<BusinessException>(() => admin.DeleteCustomerAsync(buyer.Id));
        await admin.DeleteCustomerAsync(stranger.Id);
        Assert.Equal(["Karim"], (await catalog.ListCustomersAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task A_customers_history_lists_their_sales_but_not_the_cancelled_ones()
    {
        using var shop = await Shop.OpenAsync();
        var catalog = shop.Get<CatalogService>();
        var customer = await catalog.SaveCustomerAsync(null, new PartyInput("Karim", "0550", null, null, true));
        var product = await shop.ProductAsync("Coque", quantity: 10);
        await shop.Get<CashService>().OpenAsync(0);
        var sales = new List<Sale>();
        for (var i = 0; i < 2; i++)
        {
            var cart = new Cart { CustomerId = customer.Id };
            cart.Add(product, i + 1);
            sales.Add(await shop.Get<SaleService>().CompleteAsync(cart.ToRequest(await shop.PaymentMethodAsync(PaymentKind.Card), 0)));
        }
        // The first sale is cancelled, so the history holds only the second one.
        await shop.Get<SaleService>().CancelAsync(sales[0].Id, "erreur");

        var history = await catalog.CustomerHistoryAsync(customer.Id);
        Assert.Equal([sales[1].Number], history.Select(s => s.Number));
    }
}
