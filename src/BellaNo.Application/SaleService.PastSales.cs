using BellaNo.Domain;
using BellaNo.Infrastructure;
using Microsoft.EntityFrameworkCore;

// =======================================================================
//  Journal des ventes, consultation, ticket, réimpression.
// =======================================================================
namespace BellaNo.Application;

public sealed partial class SaleService
{
    /// <summary>
    /// INCLUT les ventes ANNULÉES : sans elles, annuler en Rapports ferait disparaître la vente
    /// du journal, où seules les colonnes « Vivante »/« Annulée » donnent encore la vérité.
    /// <c>userId</c> filtre EN SQL (Sale.UserId) — le filtrage UI par caissier était invisible
    /// à toute voie d'export tant que tout le journal était exporté : sur les Rapports ET la
    /// Gestion des ventes à la fois.
    /// </summary>
    public async Task<List<Sale>> SearchAsync(DateTime from, DateTime to, string? text = null, int? userId = null)
    {
        Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        var q = db.Sales.AsNoTracking().Include(x => x.User).Include(x => x.PaymentMethod).Include(x => x.Customer)
            .Where(x => x.Status != SaleStatus.Hold && x.CompletedAt >= from && x.CompletedAt < to);
        if (userId is not null) q = q.Where(x => x.UserId == userId);
        // Search matches the sale number only, not customer or product names.
        if (!string.IsNullOrWhiteSpace(text)) q = q.Where(x => x.Number.Contains(text.Trim()));
        return await q.OrderByDescending(x => x.Id).ToListAsync();
    }

    public async Task<Sale?> GetAsync(int id)
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.User).Include(x => x.PaymentMethod).Include(x => x.Customer)
            .Include(x => x.CancelledBy)
            .FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<Sale>> RecentAsync(int take = 5)
    {
        await using var db = await DbAsync();
        return await db.Sales.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.Status == SaleStatus.Completed).OrderByDescending(x => x.Id).Take(take).ToListAsync();
    }

    public async Task<List<SaleReturn>> ReturnsForSaleAsync(int saleId)
    {
        await using var db = await DbAsync();
        return await db.SaleReturns.AsNoTracking().Include(r => r.Lines).Include(r => r.User)
            .Where(r => r.SaleId == saleId).ToListAsync();
    }

    /// <summary>Réimpression : compteur + journal d'audit (feature « réimprimer le ticket »).</summary>
    public async Task<Sale> MarkReprintAsync(int saleId)
    {
        var user = Session.Require(Permission.Sales);
        await using var db = await DbAsync();
        // FirstAsync throws if the sale does not exist, so a reprint of an unknown id fails before
        // any audit entry.
        var s = await db.Sales.FirstAsync(x => x.Id == saleId);
        s.PrintCount++;
        db.Audit(user.Id, "Réimpression ticket", s.Number, Now);
        await db.SaveChangesAsync();
        // Reloaded through GetAsync to return the sale with its navigations and the new print
        // count.
        return (await GetAsync(saleId))!;
    }

    public async Task MarkPrintedAsync(int saleId)
    {
        await using var db = await DbAsync();
        // A single UPDATE increments in the database, so two concurrent prints each count without
        // a lost update, and no permission is needed for the first print.
        await db.Sales.Where(x => x.Id == saleId).ExecuteUpdateAsync(u => u.SetProperty(x => x.PrintCount, x => x.PrintCount + 1));
    }

    // =================================================================
    //  Annulation complète.
    //  Réutilise le mécanisme de retour : consommation des lignes,
    //  stock restituable, remontée des unités.
    // =================================================================
    public async Task<SaleReturn> CancelAsync(int saleId, string reason)
    {
        var user = Session.Require(Permission.ReturnRefund);
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException("Le motif d'annulation est obligatoire.");

        await using var db = await DbAsync();
        var sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == saleId)
                   ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed)
            throw new BusinessException("Seule une vente validée peut être annulée.");

        // Annulation COMPLÈTE : toutes les lignes restantes, avec restock et remboursement intégral.
        var lines = sale.Lines
            .Where(l => l.Quantity > l.ReturnedQuantity)
            .Select(l => new ReturnRequestLine(l.Id, l.Quantity - l.ReturnedQuantity, true))
            .ToList();

        var method = await db.PaymentMethods.FindAsync(sale.PaymentMethodId);
        // The refund uses the original payment kind, falling back to cash when the method no
        // longer exists.
        return await ProcessReturnAsync(db, user, sale, new ReturnRequest(saleId, lines, ReturnType.Refund, reason, method?.Kind ?? PaymentKind.Cash), cancel: true);
    }

    // =================================================================
    //  Retour partiel.
    // =================================================================
    public async Task<SaleReturn> ReturnAsync(ReturnRequest req)
    {
        var user = Session.Require(Permission.ReturnRefund);
        if (string.IsNullOrWhiteSpace(req.Reason)) throw new BusinessException("Le motif du retour est obligatoire.");

        await using var db = await DbAsync();
        var sale = await db.Sales.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == req.SaleId)
                   ?? throw new BusinessException("Vente introuvable.");
        if (sale.Status != SaleStatus.Completed)
            throw new BusinessException("Retour impossible sur une vente non validée ou annulée.");

        return await ProcessReturnAsync(db, user, sale, req, cancel: false);
    }

    private async Task<SaleReturn> ProcessReturnAsync(ClickDbContext db, User user, Sale sale, ReturnRequest req, bool cancel)
    {
        var lines = req.Lines.Where(l => l.Quantity > 0).ToList();
        // A cancellation with nothing left to return still goes through, so a sale fully returned
        // earlier can still be marked cancelled.
        if (lines.Count == 0 && !cancel) throw new BusinessException("Aucun article à retourner.");

        // 1) Caisse : nécessaire pour enregistrer la sortie de caisse du remboursement
        //    en espèces — la caisse peut avoir été fermée depuis la vente d'origine.
        var session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null);
        // No open till is needed for a non-cash refund or an empty cancellation; the return then
        // has no cash session.
        if (session is null && req.RefundKind == PaymentKind.Cash && lines.Count > 0)
            throw new BusinessException(req.Type == ReturnType.Exchange
                ? "Ouvrez la caisse pour effectuer l'échange."
                : "Ouvrez la caisse pour effectuer un remboursement en espèces.");

        await using var tx = await db.Database.BeginTransactionAsync();

        var ret = new SaleReturn
        {
            Number = await db.NextNumberAsync("R", Now),
            SaleId = sale.Id,
            Type = req.Type,
            Reason = req.Reason.Trim(),
            RefundKind = req.RefundKind,
            UserId = user.Id,
            CashSessionId = session?.Id,
            CreatedAt = Now,
        };

        foreach (var rl in lines)
        {
            var sl = sale.Lines.FirstOrDefault(x => x.Id == rl.SaleLineId)
                     ?? throw new BusinessException("Ligne de vente introuvable.");
            if (rl.Quantity > sl.Quantity - sl.ReturnedQuantity)
                throw new BusinessException($"Quantité retournée supérieure à la quantité restante pour « {sl.ProductName} ».");

            // Remboursement de la ligne ; solde pour éviter l'erreur d'arrondi cumulée.
            var remainingQty = sl.Quantity - sl.ReturnedQuantity;
            // What earlier returns, and earlier lines of this one, actually refunded is summed, so
            // the final return takes the exact remainder. For example LineTotal 100.00 over 3
            // units returned one by one gives 33.33, 33.33, then 100.00 - 66.66 = 33.34.
            var alreadyRefunded = (await db.SaleReturnLines.Where(x => x.SaleLineId == sl.Id).Select(x => x.Amount).ToListAsync()).Sum()
                + ret.Lines.Where(x => x.SaleLineId == sl.Id).Sum(x => x.Amount);
            var amount = rl.Quantity == remainingQty ? sl.LineTotal - alreadyRefunded : Money.Round(sl.LineTotal * rl.Quantity / sl.Quantity);
            // Updated before the next line so a request listing the same sale line twice is
            // checked against the reduced remaining quantity.
            sl.ReturnedQuantity += rl.Quantity;

            ret.Lines.Add(new SaleReturnLine { SaleLineId = sl.Id, ProductId = sl.ProductId, Quantity = rl.Quantity, Amount = amount, Restock = rl.Restock });
            ret.RefundAmount += amount;
            // Cost is counted only for restocked items, because only they go back into stock at
            // their recorded cost.
            if (rl.Restock) ret.CostAmount += Money.Round(rl.Quantity * sl.UnitCost);
        }

        if (cancel)
        {
            sale.Status = SaleStatus.Cancelled;
            sale.CancelledAt = ret.CreatedAt;
            sale.CancelledById = user.Id;
            sale.CancelReason = req.Reason.Trim();
        }

        db.SaleReturns.Add(ret);
        // Saved first so the return's Id exists for the stock movements below.
        await db.SaveChangesAsync();

        // 2) Stock : mêmes mouvements atomiques que la vente (prix de revient figé).
        var ids = ret.Lines.Where(l => l.Restock).Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        foreach (var rl in ret.Lines.Where(l => l.Restock))
        {
            // Restocking uses the cost recorded on the sale line, so a return does not bring the
            // item back at today's cost.
            var origCost = sale.Lines.First(x => x.Id == rl.SaleLineId).UnitCost;
            db.ApplyStock(products[rl.ProductId], rl.Quantity,
                cancel ? StockMovementType.SaleReversal : StockMovementType.Refund,
                user.Id, Now, $"{ret.Number} ({sale.Number})", unitCost: origCost, saleId: sale.Id, returnId: ret.Id);
        }
        // Une unité restituée redevient disponible (son lien SaleLineId est effacé).
        var restockedUnits = ret.Lines.Where(l => l.Restock)
            .Select(l => sale.Lines.First(x => x.Id == l.SaleLineId).PhoneUnitId).OfType<int>().ToList();
        // Only restocked lines free their phone unit; a unit returned without restock stays sold.
        foreach (var u in await db.PhoneUnits.Where(u => restockedUnits.Contains(u.Id)).ToListAsync())
        {
            u.Status = PhoneStatus.InStock;
            u.SaleLineId = null;
            u.UpdatedAt = Now;
        }

        db.Audit(user.Id, cancel ? "Annulation vente" : "Retour", $"{sale.Number} — {ret.RefundAmount:N2} DA — {req.Reason}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ret;
    }
}
