/*
 * Owner-only destructive operations on the shop database: wiping recorded activity, editing or
 * deleting purchase invoices, deleting products, suppliers and customers, and reversing a single
 * stock movement. Each public method first calls Session.RequireOwner, opens its own context
 * through DbAsync, refuses forbidden cases by throwing BusinessException, then writes an audit
 * entry with db.Audit before saving. Quantity changes go through db.ApplyStock, which takes the
 * product, a signed quantity, a movement type, the user and a label. The methods that change stock
 * do their work inside one explicit transaction that is committed only after SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Actions destructives réservées au propriétaire.</summary>
public sealed class AdminService(
    IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, BackupService backups) : ServiceBase(f, s, c)
{
    /// <summary>
    /// Used only by ResetActivityAsync, to copy the data before anything is erased.
    /// </summary>
    private readonly BackupService _backups = backups;

    /// <summary>Remet l'activité à zéro (ventes, réparations, achats, clôtures, inventaire) mais conserve le catalogue (produits, clients, fournisseurs, utilisateurs). Sauvegarde préalable obligatoire.</summary>
    public async Task<string> ResetActivityAsync()
    {
        // The owner check runs before the backup, so a non-owner never triggers a backup copy.
        User owner = Session.RequireOwner();
        // Sauvegarde AVANT toute écriture : si la copie échoue, rien n'est touché.
        string backup = await _backups.CreateBackupAsync("avant-remise-a-zero", null);

        // The context is opened only after the backup has returned, so a failed backup aborts the
        // reset before any data is touched.
        await using ClickDbContext db = await DbAsync();
        // ExecuteDeleteAsync and ExecuteUpdateAsync run immediately as SQL, but they join this
        // open transaction. If a later step throws before CommitAsync, the deletions are rolled
        // back and the returned backup is left unused.
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
        // Ordre : enfants avant parents, en SQL direct pour ne pas charger les comptages en mémoire.
        await db.RepairPayments.ExecuteDeleteAsync();
        await db.RepairParts.ExecuteDeleteAsync();
        await db.Repairs.ExecuteDeleteAsync();
        await db.PhoneUnits.ExecuteDeleteAsync();
        await db.SaleReturnLines.ExecuteDeleteAsync();
        await db.SaleReturns.ExecuteDeleteAsync();
        await db.SaleLines.ExecuteDeleteAsync();
        await db.Sales.ExecuteDeleteAsync();
        await db.PurchaseLines.ExecuteDeleteAsync();
        await db.Purchases.ExecuteDeleteAsync();
        await db.CashExpenses.ExecuteDeleteAsync();
        await db.CashSessions.ExecuteDeleteAsync();
        await db.StockMovements.ExecuteDeleteAsync();
        await db.AuditEntries.ExecuteDeleteAsync();
        await db.Counters.ExecuteDeleteAsync();
        // Stock movements are deleted above, so every kept product's quantity is set to 0 to match
        // its now-empty history. Names, prices and links are left as they are.
        await db.Products.ExecuteUpdateAsync(u => u.SetProperty(p => p.Quantity, 0m));
        // The audit row is added after AuditEntries was cleared, so it becomes the only entry
        // left. It records the backup's file name, not its full path.
        db.Audit(owner.Id, "Remise à zéro de l'activité", $"Sauvegarde préalable : {Path.GetFileName(backup)}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Returns the backup path so the caller can show or keep it.
        return backup;
    }

    /// <summary>Modifie une facture d'achat : le stock est corrigé du delta (retrait de l'ancienne ligne, ajout de la nouvelle). Refusé si la facture contient des téléphones devenus en stock par IMEI.</summary>
    public async Task<Purchase> UpdatePurchaseAsync(int purchaseId, PurchaseRequest req)
    {
        User owner = Session.RequireOwner();
        // Validation happens before the database is opened, so a rejected request costs no query.
        if (req.Lines.Count == 0)
        {
            throw new BusinessException("La facture ne contient aucun produit.");
        }
        if (req.Lines.Any(l => l.Quantity <= 0m))
        {
            throw new BusinessException("Quantité invalide.");
        }
        if (req.Lines.Any(l => l.UnitCost < 0m))
        {
            throw new BusinessException("Prix d'achat invalide.");
        }

        await using ClickDbContext db = await DbAsync();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
        // Lines are loaded with the purchase because the old quantities are needed to undo their
        // stock effect.
        Purchase purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId) ?? throw new BusinessException("Achat introuvable.");
        await EnsureNoPhonesAsync(db, purchase);

        List<int> ids = purchase.Lines.Select(l => l.ProductId).Concat(req.Lines.Select(l => l.ProductId)).Distinct().ToList();
        if (await db.Products.AnyAsync(p => req.Lines.Select(l => l.ProductId).Contains(p.Id) && p.Kind == ProductKind.Phone))
        {
            throw new BusinessException("Les téléphones s'achètent par une nouvelle facture (un IMEI par appareil).");
        }
        Dictionary<int, Product> products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        // This checks only the requested lines. Old lines point at products that were loaded
        // through ids.
        if (req.Lines.Any(l => !products.ContainsKey(l.ProductId)))
        {
            throw new BusinessException("Produit introuvable sur la facture.");
        }

        // 1) annule l'impact de l'ancienne facture
        foreach (PurchaseLine line in purchase.Lines)
        {
            // Worked example: an old line of 5 units of product A at 100 is first reversed by −5
            // as an Adjustment. The new line of 3 at 120 then adds +3 as a Purchase. The net stock
            // change is −2, and both movements stay visible in the history.
            db.ApplyStock(products[line.ProductId], -line.Quantity, StockMovementType.Adjustment, owner.Id, Now, $"Modification achat {purchase.Number} (ancienne ligne)", line.UnitCost, purchaseId: purchase.Id);
        }
        // Old lines are removed explicitly before the list is replaced, so the new lines do not
        // pile up on top of them.
        db.PurchaseLines.RemoveRange(purchase.Lines);

        // 2) applique la nouvelle
        purchase.Lines = req.Lines.Select(l => new PurchaseLine
        {
            ProductId = l.ProductId, ProductName = products[l.ProductId].Name, Quantity = l.Quantity, UnitCost = l.UnitCost, LineTotal = Money.Round(l.Quantity * l.UnitCost),
        }).ToList();
        foreach (PurchaseLine line in purchase.Lines)
        {
            Product product = products[line.ProductId];
            db.ApplyStock(product, line.Quantity, StockMovementType.Purchase, owner.Id, Now, $"{purchase.Number} (modifié)", line.UnitCost, purchaseId: purchase.Id);
            // The purchase price follows the newest cost on this invoice. If a product appears on
            // several lines, the last one wins.
            product.PurchasePrice = line.UnitCost;
        }
        purchase.SupplierId = req.SupplierId;
        purchase.InvoiceNumber = req.InvoiceNumber?.Trim();
        purchase.Date = req.Date;
        purchase.Notes = req.Notes?.Trim();
        // The total is recomputed from the rounded line totals, for example 3 × 120 gives
        // LineTotal 360.
        purchase.Total = purchase.Lines.Sum(l => l.LineTotal);
        db.Audit(owner.Id, "Modification achat", $"{purchase.Number} — nouveau total {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return purchase;
    }

    /// <summary>Supprime une facture d'achat en inversant tout le stock qu'elle avait ajouté. Refusé si des téléphones de la facture sont devenus des appareils suivis par IMEI.</summary>
    public async Task DeletePurchaseAsync(int purchaseId)
    {
        User owner = Session.RequireOwner();
        await using ClickDbContext db = await DbAsync();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
        Purchase purchase = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == purchaseId) ?? throw new BusinessException("Achat introuvable.");
        await EnsureNoPhonesAsync(db, purchase);
        // Distinct ids keep the product query small. Repeated lines for the same product still
        // each apply their own reversal in the loop.
        List<int> ids = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
        Dictionary<int, Product> products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        foreach (PurchaseLine line in purchase.Lines)
        {
            // Each line's quantity is subtracted, undoing exactly what the purchase had added. Its
            // unit cost is kept on the movement.
            db.ApplyStock(products[line.ProductId], -line.Quantity, StockMovementType.Adjustment, owner.Id, Now, $"Suppression achat {purchase.Number}", line.UnitCost);
        }
        db.Purchases.Remove(purchase);
        db.Audit(owner.Id, "Suppression achat", $"{purchase.Number} — {purchase.Total:N2} DA", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>Refuse toute modification quand la facture a produit des téléphones suivis par IMEI : modifier le stock casserait leur cycle de vie.</summary>
    private static async Task EnsureNoPhonesAsync(ClickDbContext db, Purchase purchase)
    {
        // Any phone unit whose PurchaseId points at this invoice blocks the change, whatever its
        // current state.
        if (await db.PhoneUnits.AnyAsync(u => u.PurchaseId == purchase.Id))
        {
            throw new BusinessException($"L'achat {purchase.Number} contient des téléphones suivis par IMEI : il ne peut être ni modifié ni supprimé.");
        }
    }

    /// <summary>Supprime un produit sans historique de ventes/achats ni lien. Refusé s'il a déjà été vendu (désactivez-le alors).</summary>
    public async Task DeleteProductAsync(int productId)
    {
        User owner = Session.RequireOwner();
        await using ClickDbContext db = await DbAsync();
        // These four checks run before the transaction opens. Any sale, purchase, phone unit or
        // repair part referencing the product stops the deletion.
        if (await db.SaleLines.AnyAsync(l => l.ProductId == productId) || await db.PurchaseLines.AnyAsync(l => l.ProductId == productId)
            || await db.PhoneUnits.AnyAsync(u => u.ProductId == productId) || await db.RepairParts.AnyAsync(r => r.ProductId == productId))
        {
            throw new BusinessException("Ce produit a déjà des ventes, des achats, des appareils ou des réparations : désactivez-le pour conserver l'historique.");
        }
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
        Product p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId) ?? throw new BusinessException("Produit introuvable.");
        // Stock movements reference the product, so they are deleted in SQL before the product
        // itself is removed.
        await db.StockMovements.Where(m => m.ProductId == productId).ExecuteDeleteAsync();
        db.Products.Remove(p);
        db.Audit(owner.Id, "Suppression produit", p.Name, Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>Supprime un fournisseur sans achat ; les produits liés sont détachés.</summary>
    public async Task DeleteSupplierAsync(int supplierId)
    {
        User owner = Session.RequireOwner();
        await using ClickDbContext db = await DbAsync();
        // Phone units carry their own SupplierId, so they count as purchases from this supplier
        // too.
        if (await db.Purchases.AnyAsync(p => p.SupplierId == supplierId) || await db.PhoneUnits.AnyAsync(u => u.SupplierId == supplierId))
        {
            throw new BusinessException("Ce fournisseur a des achats enregistrés : désactivez-le plutôt.");
        }
        Supplier s = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == supplierId) ?? throw new BusinessException("Fournisseur introuvable.");
        // Products are detached by setting SupplierId to null, so they are kept and only lose
        // their supplier link.
        await db.Products.Where(p => p.SupplierId == supplierId).ExecuteUpdateAsync(u => u.SetProperty(p => p.SupplierId, (int?)null));
        db.Suppliers.Remove(s);
        db.Audit(owner.Id, "Suppression fournisseur", s.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Supprime un client sans vente ni réparation.</summary>
    public async Task DeleteCustomerAsync(int customerId)
    {
        User owner = Session.RequireOwner();
        await using ClickDbContext db = await DbAsync();
        // Only sales and repairs are checked before removing the customer.
        if (await db.Sales.AnyAsync(x => x.CustomerId == customerId) || await db.Repairs.AnyAsync(r => r.CustomerId == customerId))
        {
            throw new BusinessException("Ce client a des ventes ou des réparations enregistrées : désactivez-le plutôt.");
        }
        Customer customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == customerId) ?? throw new BusinessException("Client introuvable.");
        db.Customers.Remove(customer);
        db.Audit(owner.Id, "Suppression client", customer.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Annule un mouvement de stock isolé (correction d'inventaire mal saisie) par un mouvement inverse, pour tenir l'historique. Refusé pour ventes, achats et retours, qui ont leurs propres flux.</summary>
    public async Task ReverseStockMovementAsync(int movementId)
    {
        User owner = Session.RequireOwner();
        await using ClickDbContext db = await DbAsync();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
        StockMovement m = await db.StockMovements.FirstOrDefaultAsync(x => x.Id == movementId) ?? throw new BusinessException("Mouvement introuvable.");
        // Movements tied to a sale, a return or a purchase are refused, so only standalone
        // adjustments can be reversed here.
        if (m.SaleId is not null || m.ReturnId is not null)
        {
            throw new BusinessException("Ce mouvement vient d'une vente ou d'un retour : utilisez l'annulation ou le retour depuis l'historique.");
        }
        if (m.PurchaseId is not null)
        {
            throw new BusinessException("Ce mouvement vient d'un achat : modifiez ou supprimez l'achat.");
        }
        Product product = await db.Products.FirstAsync(x => x.Id == m.ProductId);
        // The inverse movement uses the opposite quantity: a movement of −2 produces +2. The
        // original movement row is kept rather than deleted.
        db.ApplyStock(product, -m.Quantity, StockMovementType.Adjustment, owner.Id, Now, $"Annulation du mouvement #{m.Id}", m.UnitCost);
        // The format prints the applied change with an explicit sign, for example "+2" when the
        // original movement was −2.
        db.Audit(owner.Id, "Annulation mouvement de stock", $"#{m.Id} {product.Name} {-m.Quantity:+0.###;-0.###}", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
