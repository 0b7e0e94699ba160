using BellaNo.Application;
using BellaNo.Domain;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace BellaNo.Tests;

public class CatalogTests
{
    private const string Imei = "490154203237518";

    /// <summary>
    /// The model starts at zero stock, so each phone unit added later shows up as exactly one unit
    /// of quantity.
    /// </summary>
    private static async Task<Product> PhoneModelAsync(Shop shop) =>
        await shop.ProductAsync("Galaxy A15", price: 30000, quantity: 0, kind: ProductKind.Phone);

    [Fact]
    public async Task A_product_with_a_unit_code_a_pack_code_and_stock_is_found_by_each_code_and_has_its_movement()
    {
        using var shop = await Shop.OpenAsync();
        var catalog = shop.Get<CatalogService>();
        var internalCode = await catalog.GenerateInternalBarcodeAsync();
        // A generated internal code must pass the same GS1 check-digit test that typed codes go
        // through.
        Assert.True(Barcodes.Gs1Valid(internalCode));
        var created = await catalog.CreateProductAsync(new ProductInput
        {
            Name = " Écran A12 ", Kind = ProductKind.Part, Quality = "Premium", SalePrice = 900, InitialQuantity = 24,
            Barcodes = [internalCode], PackBarcodes = [new PackBarcode("6111234567895", 12)],
        });

        // A unit code scans as quantity 1, and a pack code scans as its pack size, here 12.
        Assert.Equal((created.Id, 1m), ((await catalog.ScanLookupAsync(internalCode))!.Value.Product.Id, (await catalog.ScanLookupAsync(internalCode))!.Value.Quantity));
        Assert.Equal(12m, (await catalog.ScanLookupAsync("6111234567895"))!.Value.Quantity);
        var stored = (await catalog.GetProductAsync(created.Id))!;
        Assert.Equal(("Écran A12", "Premium", 24m), (stored.Name, stored.Quality, stored.Quantity));
        await using var db = shop.Db();
        // Creating a product with an initial quantity writes exactly one InitialStock movement for
        // that quantity.
        var move = await db.StockMovements.SingleAsync(m => m.ProductId == created.Id);
        Assert.Equal((StockMovementType.InitialStock, 24m), (move.Type, move.Quantity));
        // Code 128 gives 11 modules to the start symbol, to each character and to the check
        // symbol, and 13 to the stop. The formula therefore expects one symbol per character: 13
        // characters give 11 × 16 + 2 = 178.
        Assert.Equal(Barcodes.Code128(internalCode).Sum(), 11 * (internalCode.Length + 3) + 2);
    }

    [Fact]
    public async Task A_wrong_check_digit_a_code_already_used_and_a_phone_imei_are_refused_as_barcodes()
    {
        using var shop = await Shop.OpenAsync();
        // "Coque" takes this code, so reusing it below must fail with that product's name in the
        // message.
        await shop.ProductAsync("Coque", barcodes: ["6111234567895"]);
        await shop.Get<PhoneService>().AddAsync(new PhoneUnitInput { ProductId = (await PhoneModelAsync(shop)).Id, Imei1 = Imei });

        // This differs from the valid code above only in its last digit, so only the check digit
        // fails.
        var badDigit = await Assert.ThrowsAsync<BusinessException>(() => shop.ProductAsync("Câble", barcodes: ["6111234567890"]));
        Assert.Contains("clé de contrôle", badDigit.Message);
        // A code already used as a unit barcode is refused even as a pack code.
        var used = await Assert.ThrowsAsync<BusinessException>(() => shop.ProductAsync("Câble", packs: [new PackBarcode("6111234567895", 5)]));
        Assert.Contains("Coque", used.Message);
        // An IMEI registered to a phone unit cannot also serve as a product barcode.
        var imei = await Assert.ThrowsAsync<BusinessException>(() => shop.ProductAsync("Câble", barcodes: [Imei]));
        Assert.Contains("téléphone", imei.Message);
    }

    [Fact]
    public async Task A_category_cannot_be_its_own_parent_and_moves_among_its_siblings()
    {
        using var shop = await Shop.OpenAsync();
        var catalog = shop.Get<CatalogService>();
        var parent = await catalog.SaveCategoryAsync(null, "Accessoires auto", null, null, "📦", "#3B82F6", true);
        var a = await catalog.SaveCategoryAsync(null, "Supports", null, parent.Id, "📦", "#3B82F6", true);
        var b = await catalog.SaveCategoryAsync(null, "Chargeurs voiture", null, parent.Id, "📦", "#3B82F6", true);
        // A category cannot be its own parent.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCategoryAsync(a.Id, "Supports", null, a.Id, "📦", "#3B82F6", true));
        // Putting the parent under its own child would make a cycle, so it is refused.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCategoryAsync(parent.Id, "Accessoires auto", null, a.Id, "📦", "#3B82F6", true));
        // A second category with the same name under the same parent is refused.
        await Assert.ThrowsAsync<BusinessException>(() => catalog.SaveCategoryAsync(null, "Supports", null, parent.Id, "📦", "#3B82F6", true));

        // b was created after a, so one move up puts it first. The second move leaves it first and
        // does not wrap it to the end.
        await catalog.MoveCategoryAsync(b.Id, -1);
        await catalog.MoveCategoryAsync(b.Id, -1);
        var children = (await catalog.ListCategoriesAsync()).Where(c => c.ParentId == parent.Id).Select(c => c.Name);
        Assert.Equal(["Chargeurs voiture", "Supports"], children);
    }

    [Fact]
    public async Task A_french_csv_previews_each_row_status_and_imports_only_the_ready_rows()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("Coque A12");
        var file = Path.Combine(shop.Paths.Root, "produits.csv");
        await File.WriteAllTextAsync(file, string.Join("\n",
            "Désignation;Code-barres;Catégorie;Prix d'achat;Prix de vente;Quantité;Unité",
            "Câble USB-C;6111234567895;Câbles;150;\"1 250,50 DA\";12;pc",
            "Coque A12;;;100;200;1;pc",
            "Chargeur 20W;;Chargeurs;abc;900;3;pc",
            "Câble USB-C;;;1;2;3;pc",
            "Écouteurs;;Audio;300;700;0;"));
        var import = shop.Get<ImportService>();

        var rows = await import.PreviewAsync(file);

        // Row 2 duplicates an existing product and row 4 repeats row 1's name within the file. Row
        // 3 has a non-numeric purchase price. Row 5 is ready even with quantity 0 and no unit.
        Assert.Equal([ImportRowStatus.Ok, ImportRowStatus.Duplicate, ImportRowStatus.Error, ImportRowStatus.Duplicate, ImportRowStatus.Ok], rows.Select(r => r.Status));
        // "1 250,50 DA" reads as 1250.50: a space groups thousands, the comma marks decimals, and
        // the currency suffix is dropped.
        Assert.Equal((1250.50m, "Prêt"), (rows[0].SalePrice, rows[0].Message));
        // Only the two Ok rows are written.
        Assert.Equal(2, await import.CommitAsync(rows));
        var cable = (await shop.Get<CatalogService>().FindByBarcodeAsync("6111234567895"))!;
        // The kind falls back to Accessory when the file gives none, and the category is matched
        // by its name.
        Assert.Equal((12m, ProductKind.Accessory, "Câbles"), (cable.Quantity, cable.Kind, cable.Category!.Name));
        await using var db = shop.Db();
        // 3 = the product created before the import + 2 imported rows.
        Assert.Equal(3, await db.Products.CountAsync());

        var sheet = Path.Combine(shop.Paths.Root, "produits.xlsx");
        using (var book = new XLWorkbook())
        {
            var cells = book.AddWorksheet("Produits");
            (cells.Cell(1, 1).Value, cells.Cell(1, 2).Value, cells.Cell(2, 1).Value, cells.Cell(2, 2).Value) = ("Nom", "Prix de vente", "Housse", 1250);
            // The cell shows "1,250", but the stored number is what must be read.
            cells.Cell(2, 2).Style.NumberFormat.Format = "#,##0";
            book.SaveAs(sheet);
        }
        Assert.Equal(1250m, (await import.PreviewAsync(sheet))[0].SalePrice);
    }

    [Fact]
    public async Task Each_stock_operation_follows_its_rule_a_reason_is_required_and_alerts_list_low_out_and_expiring()
    {
        using var shop = await Shop.OpenAsync();
        var stock = shop.Get<StockService>();
        var product = await shop.ProductAsync("Batterie externe", quantity: 10);

        // An entry needs no reason.
        await stock.AdjustAsync(product.Id, StockOperation.Entry, 5, null);
        await stock.AdjustAsync(product.Id, StockOperation.Exit, 2, "casse");
        await stock.AdjustAsync(product.Id, StockOperation.Correction, -1, "erreur de saisie");
        // Running total: 10 + 5 − 2 − 1 = 12. Inventory then sets the count to 7, so its movement
        // is 7 − 12 = −5.
        var inventory = await stock.AdjustAsync(product.Id, StockOperation.Inventory, 7, "comptage");
        Assert.Equal((StockMovementType.Inventory, -5m), (inventory.Type, inventory.Quantity));
        // A blank reason counts as missing.
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(product.Id, StockOperation.Exit, 1, " "));
        // Exit takes a positive quantity; only Correction accepts a signed one.
        await Assert.ThrowsAsync<BusinessException>(() => stock.AdjustAsync(product.Id, StockOperation.Exit, -1, "x"));
        // Both refused calls left stock at the counted 7.
        Assert.Equal(7m, (await shop.Get<CatalogService>().GetProductAsync(product.Id))!.Quantity);

        var settings = shop.Get<SettingsService>();
        var s = await settings.GetAsync();
        // Expiry is switched on before the product with an expiry date is created.
        s.ExpiryEnabled = true;
        await settings.SaveAsync(s);
        var catalog = shop.Get<CatalogService>();
        await catalog.CreateProductAsync(new ProductInput { Name = "Faible", MinStock = 5, InitialQuantity = 3 });
        await catalog.CreateProductAsync(new ProductInput { Name = "Vide", InitialQuantity = 0 });
        // The date comes from the test clock, so "10 days ahead" stays relative to the clock the
        // alerts use.
        await catalog.CreateProductAsync(new ProductInput { Name = "Colle", InitialQuantity = 9, ExpiryDate = shop.Clock.Now.DateTime.AddDays(10) });
        var alerts = (await stock.AlertsAsync()).Select(a => (a.Product.Name, a.Kind)).ToList();
        // The order expected is out of stock, then low, then expiring. "Batterie externe" at 7
        // with no minimum raises no alert.
        Assert.Equal([("Vide", "Rupture"), ("Faible", "Faible"), ("Colle", "Péremption")], alerts);
    }

    [Fact]
    public async Task A_phone_needs_a_valid_unique_imei_adds_one_unit_and_cannot_be_reserved_once_sold()
    {
        using var shop = await Shop.OpenAsync();
        var phones = shop.Get<PhoneService>();
        var model = await PhoneModelAsync(shop);
        // Same digits as Imei except the last one, which is the check digit.
        var badDigit = await Assert.ThrowsAsync<BusinessException>(() => phones.AddAsync(new PhoneUnitInput { ProductId = model.Id, Imei1 = "490154203237519" }));
        Assert.Contains("clé de contrôle", badDigit.Message);

        // Dashes are stripped, so the unit is stored under the plain 15-digit Imei.
        var unit = await phones.AddAsync(new PhoneUnitInput { ProductId = model.Id, Imei1 = "49-015420-323751-8", SalePrice = 31000 });
        Assert.Equal((Imei, PhoneStatus.InStock), (unit.Imei1, unit.Status));
        // An IMEI already in use as Imei1 is refused in the Imei2 slot of another unit.
        await Assert.ThrowsAsync<BusinessException>(() => phones.AddAsync(new PhoneUnitInput { ProductId = model.Id, Imei1 = "356938035643809", Imei2 = Imei }));
        // Only the accepted unit counts toward the model's quantity.
        Assert.Equal(1m, (await shop.Get<CatalogService>().GetProductAsync(model.Id))!.Quantity);

        await shop.Get<CashService>().OpenAsync(0);
        var cart = new Cart();
        cart.AddPhone((await phones.FindByCodeAsync(Imei))!);
        await shop.Get<SaleService>().CompleteAsync(cart.ToRequest(await shop.PaymentMethodAsync(PaymentKind.Card), 0));
        // Once the unit is sold it cannot be reserved, and its status stays Sold.
        var sold = await Assert.ThrowsAsync<BusinessException>(() => phones.SetReservedAsync(unit.Id, true));
        Assert.Contains("vendu", sold.Message);
        Assert.Equal(PhoneStatus.Sold, (await phones.GetAsync(unit.Id))!.Status);
    }
}
