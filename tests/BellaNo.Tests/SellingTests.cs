/*
 * Tests selling end to end through SaleService, CashService and ReportService. It covers pack
 * barcodes and line discounts, and refusals for a closed till, short stock and a discount past the
 * user's cap. It also covers held tickets, returns and cancellations with their restock and report
 * counts, and the totals at till closing. A last test writes a PDF and a workbook with
 * ExportService and reads them back.
 */
using BellaNo.Application;
using BellaNo.Domain;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class SellingTests
{
    /// <summary>
    /// Opens a shop with the till opened on the given float, which most sales here need.
    /// </summary>
    private static async Task<Shop> OpenTillAsync(decimal openingFloat = 1000)
    {
        var shop = await Shop.OpenAsync();
        await shop.Get<CashService>().OpenAsync(openingFloat);
        return shop;
    }

    /// <summary>
    /// Turns the cart into a request with the payment method of the given kind and the cash
    /// received.
    /// </summary>
    private static async Task<Sale> SellAsync(Shop shop, Cart cart, PaymentKind kind, decimal received = 0) =>
        await shop.Get<SaleService>().CompleteAsync(cart.ToRequest(await shop.PaymentMethodAsync(kind), received));

    [Fact]
    public async Task A_sale_with_a_pack_line_a_discount_and_cash_moves_stock_numbers_the_sale_and_gives_change()
    {
        using var shop = await OpenTillAsync();
        var catalog = shop.Get<CatalogService>();
        // The pack barcode stands for 10 units of the product.
        await shop.ProductAsync("Verre trempé", price: 50, quantity: 30, barcodes: ["2000000000107"], packs: [new PackBarcode("2000000000206", 10)]);
        // Scanning the pack code yields the product with quantity 10, which the cart line keeps
        // along with that barcode.
        var scan = (await catalog.ScanLookupAsync("2000000000206"))!.Value;
        var cart = new Cart();
        var line = cart.Add(scan.Product, scan.Quantity, "2000000000206");
        cart.SetDiscount(line, 20);

        var sale = await SellAsync(shop, cart, PaymentKind.Cash, 500);

        Assert.Equal("V2026-000001", sale.Number);
        // 10 units at 50 give 500, and less the 20 discount that is 480. 500 received gives 20
        // change, and stock drops from 30 to 20 through one Sale movement of -10.
        Assert.Equal((500m, 20m, 480m, 20m), (sale.Subtotal, sale.DiscountTotal, sale.Total, sale.ChangeGiven));
        Assert.Equal(20m, (await catalog.GetProductAsync(scan.Product.Id))!.Quantity);
        await using var db = shop.Db();
        var move = await db.StockMovements.SingleAsync(m => m.SaleId == sale.Id);
        Assert.Equal((StockMovementType.Sale, -10m), (move.Type, move.Quantity));
        // Peeking shows the next sale number without using it.
        Assert.Equal("V2026-000002", await shop.Get<SaleService>().PeekNextNumberAsync());
    }

    [Fact]
    public async Task A_sale_is_refused_when_the_till_is_closed_stock_is_short_or_the_discount_passes_the_cap()
    {
        using var shop = await Shop.OpenAsync();
        var product = await shop.ProductAsync("Coque", price: 100, quantity: 2);
        var cart = new Cart();
        cart.Add(product, 1);
        // The first refusal names the closed till.
        var closed = await Assert.ThrowsAsync<BusinessException>(() => SellAsync(shop, cart, PaymentKind.Card));
        Assert.Contains("caisse", closed.Message);

        await shop.Get<CashService>().OpenAsync(0);
        cart.SetQuantity(cart.Lines[0], 3);
        // With the till open, a quantity of 3 against a stock of 2 is refused.
        var shortStock = await Assert.ThrowsAsync<BusinessException>(() => SellAsync(shop, cart, PaymentKind.Card));
        Assert.Contains("Stock insuffisant", shortStock.Message);

        // The cashier, now signed in, may change prices but may only discount up to 50. A discount
        // of 60 raises PermissionDeniedException, while 50 goes through and leaves 100 − 50.
        await shop.EmployeeAsync("caissier", Permission.Sales | Permission.PriceChange, maxDiscount: 50);
        cart.SetQuantity(cart.Lines[0], 1);
        cart.SetDiscount(cart.Lines[0], 60);
        await Assert.ThrowsAsync<PermissionDeniedException>(() => SellAsync(shop, cart, PaymentKind.Card));
        cart.SetDiscount(cart.Lines[0], 50);
        Assert.Equal(50m, (await SellAsync(shop, cart, PaymentKind.Card)).Total);
    }

    [Fact]
    public async Task A_held_ticket_resumes_into_a_cart_and_completing_it_removes_the_hold()
    {
        using var shop = await OpenTillAsync();
        var sales = shop.Get<SaleService>();
        var product = await shop.ProductAsync("Chargeur", price: 300);
        var cart = new Cart();
        cart.SetDiscount(cart.Add(product, 2), 40);
        // The label is trimmed, and the held sale has Hold status and no number yet.
        var held = await sales.HoldAsync(cart, "  Client rouge ");
        Assert.Equal(("Client rouge", SaleStatus.Hold, (string?)null), (held.HeldLabel, held.Status, held.Number));

        var resumed = new Cart();
        await sales.ResumeAsync(held.Id, resumed);
        // Resuming copies lines and discount into the cart and links it to the held sale: 2 × 300
        // − 40 = 560.
        Assert.Equal((held.Id, 2m, 40m, 560m), (resumed.HeldSaleId!.Value, resumed.Lines[0].Quantity, resumed.DiscountTotal, resumed.Total));

        await SellAsync(shop, resumed, PaymentKind.Cash, 600);
        // Completing the resumed cart consumes the hold, so no held ticket remains.
        Assert.Empty(await sales.HeldAsync());
    }

    [Fact]
    public async Task A_partial_return_then_a_cancellation_restock_and_count_right_in_the_report()
    {
        using var shop = await OpenTillAsync();
        var sales = shop.Get<SaleService>();
        var product = await shop.ProductAsync("Écouteurs", price: 100, quantity: 10);
        var cart = new Cart();
        cart.Add(product, 3);
        var sale = await SellAsync(shop, cart, PaymentKind.Cash, 300);

        // Returning 1 of 3 units at 100 refunds 100. Asking to return 3 more is refused, since
        // only 2 remain returnable.
        var ret = await sales.ReturnAsync(new ReturnRequest(sale.Id, [new ReturnRequestLine(sale.Lines[0].Id, 1, true)], ReturnType.Refund, "défaut"));
        Assert.Equal(100m, ret.RefundAmount);
        var over = new ReturnRequest(sale.Id, [new ReturnRequestLine(sale.Lines[0].Id, 3, true)], ReturnType.Refund, "trop");
        await Assert.ThrowsAsync<BusinessException>(() => sales.ReturnAsync(over));

        shop.Clock.Now = shop.Clock.Now.AddMinutes(5);
        // From here on, every clock reading moves time one millisecond forward, so successive
        // timestamps differ.
        shop.Clock.Step = TimeSpan.FromMilliseconds(1);
        var cancel = await sales.CancelAsync(sale.Id, "erreur de caisse");
        // Cancelling refunds the remaining 2 units, 200, and stock is back to 10: 10 − 3 + 1 + 2.
        Assert.Equal(200m, cancel.RefundAmount);
        Assert.Equal(10m, (await shop.Get<CatalogService>().GetProductAsync(product.Id))!.Quantity);

        var report = await shop.Get<ReportService>().BuildAsync(ReportPeriod.For(PeriodKind.Today, shop.Clock.Now.DateTime));
        // The cancelled sale leaves the sales count. The gross 300 is fully refunded (100 + 200),
        // so net revenue and gross profit are 0.
        Assert.Equal((0, 1, 1), (report.SalesCount, report.ReturnsCount, report.CancellationsCount));
        Assert.Equal((300m, 300m, 0m), (report.GrossSales, report.Refunds, report.NetRevenue));
        Assert.Equal(0m, report.GrossProfit);
    }

    [Fact]
    public async Task Closing_the_till_counts_cash_sales_card_sales_cash_refunds_expenses_and_a_cancelled_sale_once()
    {
        using var shop = await OpenTillAsync(openingFloat: 1000);
        var sales = shop.Get<SaleService>();
        var cash = shop.Get<CashService>();
        var product = await shop.ProductAsync("Câble", price: 200, quantity: 10);
        var cart = new Cart();
        cart.Add(product, 2);
        var cashSale = await SellAsync(shop, cart, PaymentKind.Cash, 400);
        cart = new Cart();
        cart.Add(product, 1);
        var cardSale = await SellAsync(shop, cart, PaymentKind.Card);
        await sales.ReturnAsync(new ReturnRequest(cashSale.Id, [new ReturnRequestLine(cashSale.Lines[0].Id, 1, true)], ReturnType.Refund, "retour", PaymentKind.Cash));
        await sales.ReturnAsync(new ReturnRequest(cardSale.Id, [new ReturnRequestLine(cardSale.Lines[0].Id, 1, true)], ReturnType.Refund, "retour", PaymentKind.Card));
        await cash.AddExpenseAsync(50, "café");
        cart = new Cart();
        cart.Add(product, 1);
        await sales.CancelAsync((await SellAsync(shop, cart, PaymentKind.Cash, 200)).Id, "erreur");

        var closed = await cash.CloseAsync(1100, "fin de journée");

        // Starting from a 1000 float: cash sales are 400 + 200 = 600 including the sale cancelled
        // later, card sales 200, refunds 400 and expenses 50, and the cancelled sale is left out
        // of the count of 2. Expected cash is 1000 + 600 − 400 − 50 = 1150.
        Assert.Equal((600m, 200m, 400m, 50m, 2), (closed.CashSales, closed.CardSales, closed.Refunds, closed.Expenses, closed.SaleCount));
        Assert.Equal(1150m, closed.ExpectedCash);
        // Counting 1100 against 1150 records a difference of −50 and closes the session, after
        // which a sale is refused again.
        Assert.Equal((-50m, false), (closed.Session.Difference!.Value, closed.Session.IsOpen));
        cart = new Cart();
        cart.Add(product, 1);
        await Assert.ThrowsAsync<BusinessException>(() => SellAsync(shop, cart, PaymentKind.Card));
    }

    [Fact]
    public void ExportService_writes_a_pdf_and_a_workbook_that_hold_the_rows()
    {
        var folder = Directory.CreateTempSubdirectory("bellano-export").FullName;
        var summary = new List<(string, string)> { ("Période", "Mars") };
        var sections = new List<ExportService.Section>
        {
            new("Produits", ["Produit", "Quantité", "Total"], [["Coque A12", 3m, 1500.5m], ["Câble", null, 200m]]),
        };
        var pdf = Path.Combine(folder, "r.pdf");
        var xlsx = Path.Combine(folder, "r.xlsx");

        ExportService.ToPdf(pdf, "Boutique", "Rapport", summary, sections);
        ExportService.ToExcel(xlsx, "Rapport", summary, sections);

        // The PDF must open and fit on one page.
        using (var read = PdfSharpCore.Pdf.IO.PdfReader.Open(pdf, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.ReadOnly))
            Assert.Equal(1, read.PageCount);
        using var book = new XLWorkbook(xlsx);
        // The summary lands on the first sheet, with its value at row 3, column 2. Each section
        // gets its own sheet named after it, with headers on row 1 and data from row 2.
        Assert.Equal("Mars", book.Worksheet(1).Cell(3, 2).GetString());
        var rows = book.Worksheet("Produits");
        Assert.Equal(("Coque A12", 1500.5m, ""), (rows.Cell(2, 1).GetString(), rows.Cell(2, 3).GetValue<decimal>(), rows.Cell(3, 2).GetString()));
        // Removes the temporary folder; a failed assertion above ends the test before this line
        // runs.
        Directory.Delete(folder, true);
    }
}
