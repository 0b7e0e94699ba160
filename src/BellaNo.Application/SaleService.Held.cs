/*
 * Keeps unfinished tickets as Sale rows with Hold status, so they can be listed, reloaded into a
 * cart or discarded. HoldAsync saves a cart as a held sale, and ResumeAsync rebuilds a cart from
 * one. ResumeAsync also records the held sale's id on the cart. A later HoldAsync or CompleteAsync
 * uses that id to remove the old held row, so one ticket never appears twice.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

// =======================================================================
//  Mise en attente / reprise d'un ticket.
// =======================================================================
namespace BellaNo.Application;

public sealed partial class SaleService
{
    /// <summary>
    /// Reads the counter without incrementing it, so nothing is reserved. For example, a counter
    /// value of 41 gives V{year}-000042, and a missing counter row gives V{year}-000001.
    /// </summary>
    public async Task<string> PeekNextNumberAsync()
    {
        var name = $"V{Now.Year}";                 // même nom que DbExtensions.NextNumberAsync
        await using var db = await DbAsync();
        var current = await db.Counters.AsNoTracking().FirstOrDefaultAsync(x => x.Name == name);
        return $"{name}-{(current?.Value ?? 0) + 1:D6}";
    }

    // Prévente : QUI a créé le ticket et à QUELLE heure sont enregistrés sur
    // la vente mise en attente.
    public async Task<Sale> HoldAsync(Cart cart, string? label)
    {
        var user = Session.Require(Permission.Sales);
        if (cart.IsEmpty) throw new BusinessException("Le ticket est vide.");
        await using var db = await DbAsync();

        // L'ancienne prévente disparaît dans la MÊME transaction que la création :
        // sans cela, « Reprendre » puis « Mettre en attente » laisserait l'état d'origine
        // en plus de l'état modifié.
        await using var tx = await db.Database.BeginTransactionAsync();

        // Ticket repris puis remis en attente : l'ancienne prévente disparaît
        // (sinon « Reprendre » puis « Mettre en attente » doublerait le ticket).
        if (cart.HeldSaleId is { } oldId)
            await db.Sales.Where(x => x.Id == oldId && x.Status == SaleStatus.Hold).ExecuteDeleteAsync();

        // Lines are stored in the reverse of the cart's order.
        var sale = new Sale
        {
            Guid = Guid.NewGuid(),
            Status = SaleStatus.Hold,
            HeldLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
            CreatedAt = Now,
            UserId = user.Id,
            CustomerId = cart.CustomerId,
            Lines = [.. Enumerable.Reverse(cart.Lines).Select(l => new SaleLine
            {
                ProductId = l.ProductId,
                ProductName = l.Name,
                Barcode = l.Barcode,
                PhoneUnitId = l.PhoneUnitId,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                Discount = l.Discount,
                LineTotal = l.LineTotal,
            })]
        };
        // Totals are copied from the cart as shown to the cashier, not recomputed from the stored
        // lines.
        sale.Subtotal = cart.Subtotal;
        sale.DiscountTotal = cart.DiscountTotal;
        sale.Total = cart.Total;
        db.Sales.Add(sale);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return sale;
    }

    public async Task<List<Sale>> HeldAsync()
    {
        await using var db = await DbAsync();
        // Ordering by Id lists held tickets oldest first.
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User)
            .Where(x => x.Status == SaleStatus.Hold).OrderBy(x => x.Id).ToListAsync();
    }

    public async Task ResumeAsync(int heldSaleId, Cart cart)
    {
        Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        // The Hold filter stops a completed or cancelled sale from being loaded back into a cart.
        var sale = await db.Sales.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == heldSaleId && x.Status == SaleStatus.Hold)
            ?? throw new BusinessException("Ticket en attente introuvable.");

        var ids = sale.Lines.Select(l => l.ProductId).ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Unit)
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        // The cart is cleared only after the held sale is found, so an unknown id leaves the
        // current ticket untouched.
        cart.Clear();
        var unitIds = sale.Lines.Where(l => l.PhoneUnitId is not null).Select(l => l.PhoneUnitId!.Value).ToList();
        var units = await db.PhoneUnits.AsNoTracking().Include(u => u.Product)
            .Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id);
     
        foreach (var l in sale.Lines)
        {
            // Lines are rebuilt from current product and unit rows through the cart, so the stored
            // UnitPrice is not reused. A product or unit id missing from the dictionaries makes
            // the indexer throw.
            var cl = l.PhoneUnitId is int id ? cart.AddPhone(units[id]) : cart.Add(products[l.ProductId], l.Quantity, l.Barcode);
            // A stored discount is reapplied only while it still fits the rebuilt line. For
            // example, 500 on a line whose gross is now 400 is dropped.
            if (l.Discount > 0 && l.Discount <= cl.Gross) 
                cl.Discount = l.Discount;
        }

        cart.HeldSaleId = sale.Id;
        cart.CustomerId = sale.CustomerId;
    }

    /// <summary>Jette un ticket en attente sans le valider.</summary>
    public async Task DeleteHeldAsync(int heldSaleId)
    {
        Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        // A missing id, or a sale no longer on hold, deletes nothing.
        await db.Sales.Where(x => x.Id == heldSaleId && x.Status == SaleStatus.Hold).ExecuteDeleteAsync();
    }
}
