/*
 * Records a supplier purchase invoice and lists past ones. CreateAsync validates the request and
 * loads the referenced products. It saves the purchase and its lines to get ids, then for each
 * line either registers every phone through PhoneService or adds stock through ApplyStock. It also
 * updates product costs, writes an audit entry and commits, all in one transaction on one context.
 * ListAsync reads purchases within a date range, optionally for one supplier.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

public sealed record PurchaseRequestLine(
    int ProductId,
    decimal Quantity,
    decimal UnitCost,
    IReadOnlyList<PhoneUnitInput>? Phones = null);

public sealed record PurchaseRequest(
    int? SupplierId,
    string? InvoiceNumber,
    DateTime Date,
    string? Notes,
    IReadOnlyList<PurchaseRequestLine> Lines);

public sealed class PurchaseService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c)
    : ServiceBase(f, s, c)
{
    public async Task<Purchase> CreateAsync(PurchaseRequest req)
    {
        var u = Session.Require(Permission.Purchases);
        if (req.Lines.Count == 0) throw new BusinessException("La facture ne contient aucun produit.");
        if (req.Lines.Any(l => l.Quantity <= 0)) throw new BusinessException("Quantité invalide.");
        if (req.Lines.Any(l => l.UnitCost < 0)) throw new BusinessException("Prix d'achat invalide.");

        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Duplicate ids are collapsed so the count check compares distinct ids; a product repeated
        // on two lines is still processed once per line.
        var ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        // Fewer rows than distinct ids means at least one id matched no product.
        if (products.Count != ids.Count) throw new BusinessException("Produit introuvable sur la facture.");

        foreach (var line in req.Lines)
        {
            var p = products[line.ProductId];
            // A phone line needs one entry per unit bought, so quantity 3 needs 3 entries; a
            // fractional quantity such as 2.5 never equals a count and is rejected.
            if (p.Kind == ProductKind.Phone && (line.Phones is null || line.Phones.Count != line.Quantity))
                throw new BusinessException(
                    $"« {p.Name} » : saisissez un IMEI par téléphone acheté ({line.Quantity:0} attendu(s)).");
            if (p.Kind != ProductKind.Phone && line.Phones is { Count: > 0 })
                throw new BusinessException($"« {p.Name} » n'est pas un modèle de téléphone.");
        }

        var purchase = new Purchase
        {
            Number = await db.NextNumberAsync("A", Now),
            SupplierId = req.SupplierId,
            InvoiceNumber = req.InvoiceNumber?.Trim(),
            Date = req.Date,
            Notes = req.Notes?.Trim(),
            UserId = u.Id,
            CreatedAt = Now,
            Lines = req.Lines.Select(l => new PurchaseLine
            {
                ProductId = l.ProductId,
                ProductName = products[l.ProductId].Name,
                Quantity = l.Quantity,
                UnitCost = l.UnitCost,
                LineTotal = Money.Round(l.Quantity * l.UnitCost)
            }).ToList()
        };
        // The invoice total sums the already rounded line totals.
        purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Purchases.Add(purchase);
        // This first save assigns purchase.Id, which the phone and stock records below reference.
        await db.SaveChangesAsync();

        // Index i pairs each saved line with its request line, since Lines was built in request
        // order.
        for (var i = 0; i < purchase.Lines.Count; i++)
        {
            var line = purchase.Lines[i];
            var p = products[line.ProductId];

            // Phone products without Phones were rejected earlier, so the else branch only handles
            // non-phone products.
            if (p.Kind == ProductKind.Phone && req.Lines[i].Phones is { } phones)
            {
                // Chaque téléphone arrive avec son IMEI : stock sérialisé.
                foreach (var ph in phones)
                    await PhoneService.AddInternalAsync(db, u,
                        ph with
                        {
                            ProductId = p.Id,
                            PurchasePrice = line.UnitCost,
                            SupplierId = req.SupplierId,
                            PurchaseDate = req.Date,
                            SalePrice = ph.SalePrice > 0 ? ph.SalePrice : p.SalePrice
                        },
                        purchase.Id, Now);
            }
            else
            {
                db.ApplyStock(p, line.Quantity, StockMovementType.Purchase, u.Id, Now,
                    purchase.Number, unitCost: line.UnitCost, purchaseId: purchase.Id);
            }

            // The latest cost overwrites the product's purchase price, so a product repeated on
            // two lines keeps the last one; a supplier is set only when the product has none.
            p.PurchasePrice = line.UnitCost;
            p.SupplierId ??= req.SupplierId;
        }

        db.Audit(u.Id, "Achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now);
        // The second save stores the phones, stock, product changes and audit entry, and the
        // commit makes both saves durable together; if an exception occurs first, the transaction
        // is disposed without a commit.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return purchase;
    }

    public async Task<List<Purchase>> ListAsync(DateTime from, DateTime to, int? supplierId = null)
    {
        Session.Require(Permission.Purchases);
        await using var db = await DbAsync();
        // From is inclusive and to is exclusive; results are newest first by Id.
        var q = db.Purchases.AsNoTracking().Include(p => p.Supplier).Include(p => p.User).Include(p => p.Lines)
            .Where(p => p.Date >= from && p.Date < to);
        if (supplierId is not null) q = q.Where(p => p.SupplierId == supplierId);
        return await q.OrderByDescending(p => p.Id).ToListAsync();
    }
}
