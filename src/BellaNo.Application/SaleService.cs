using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

public sealed partial class SaleService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, SettingsService settings) : ServiceBase(f, s, c)
{
    /// <summary>
    /// Kept to read the checkout settings (out-of-stock blocking) at the time of each sale rather
    /// than at construction.
    /// </summary>
    private SettingsService _settings = settings;

    public async Task<List<PaymentMethod>> PaymentMethodsAsync()
    {
        await using var db = await DbAsync();
        return await db.PaymentMethods.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ToListAsync();
    }

    /// <summary>
    /// Encaisse une vente. Le stock est géré ICI, dans une transaction :
    /// types référencés, stock suffisant, pas de remise négative… puis STOCK + VENTE + COMPTEUR
    /// écrits ensemble, dans le même <see cref="ClickDbContext"/> : soit tout passe, soit rien.
    /// </summary>
    public async Task<Sale> CompleteAsync(SaleRequest req)
    {
        var user = Session.Require(Permission.Sales);
        if (req.Lines.Count == 0) throw new BusinessException("Le ticket est vide.");
        if (req.Lines.Any(l => l.Quantity <= 0)) throw new BusinessException("Quantité invalide sur le ticket.");

        // La remise totale est enregistrée SÉPARÉMENT (Sale.DiscountTotal) : elle doit passer par
        // le même contrôle de plafond que les remises ligne — sinon « Paramètres ▶ Remise — plafond
        // par rôle » ne s'applique qu'à la remise ligne, soit la moitié de la remise.
        // Ce contrôle appartient à la couche Application : il ne doit pas dépendre de la caisse.
        var totalDisc = req.Lines.Sum(l => l.Discount);
        // Negative line discounts are refused before the cap check, so they cannot shrink the
        // total and hide a large discount on another line from the role limit.
        if (req.Lines.Any(l => l.Discount < 0)) throw new BusinessException("Remise invalide.");
        if (totalDisc > 0)
        {
            Session.Require(Permission.PriceChange);
            // The owner has no cap; anyone else is compared on the sum of all line discounts, so
            // splitting a discount across lines gives no way around the limit.
            if (!user.IsOwner && totalDisc > user.MaxDiscount)
                throw new PermissionDeniedException($"Remise totale ({totalDisc:N2} DA) supérieure à votre plafond ({user.MaxDiscount:N2} DA).");
        }

        var settings = await _settings.GetAsync();
        await using var db = await DbAsync();

        // Nouvelle tentative d'encaissement du même ticket : la vente déjà enregistrée
        // sous ce Guid est renvoyée telle quelle, sans être comptée une seconde fois.
        var existing = await db.Sales.Include(x => x.Lines).Include(x => x.PaymentMethod).Include(x => x.User)
            .FirstOrDefaultAsync(x => x.Guid == req.SaleGuid && x.Status != SaleStatus.Hold);
        // The idempotency lookup runs before any session, payment or stock check, so a retried
        // ticket is returned even if the till has since closed.
        if (existing is not null) return existing;

        // La caisse et le mode de paiement de la vente sont portés par la vente elle-même :
        // sans eux, Sale.CashSessionId resterait nul — or ces colonnes servent au bilan
        // financier de la clôture et au contrôle CA/Gain (CashService).
        var session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null) ?? throw new BusinessException("La caisse n'est pas ouverte. Ouvrez la caisse avant d'encaisser.");
        var payment = await db.PaymentMethods.FirstOrDefaultAsync(m => m.Id == req.PaymentMethodId && m.IsActive)
                      ?? throw new BusinessException("Mode de paiement invalide.");

        // The transaction starts after the read-only lookups; everything from here to the commit
        // (sale, held-ticket removal, stock, phone units, audit) succeeds or fails together.
        await using var tx = await db.Database.BeginTransactionAsync();

        // 1) Produits et téléphones concernés (un seul IN par table).
        var ids = req.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Include(p => p.Category).Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        // Only lines that name a unit are collected here; a phone product line without a unit is
        // rejected in the loop below.
        var phoneIds = req.Lines.Where(l => l.PhoneUnitId is not null).Select(l => l.PhoneUnitId!.Value).ToList();
        // Un même téléphone ne peut pas figurer deux fois sur un ticket : la
        // disponibilité est contrôlée sur la ligne, mais l'unité n'étant verrouillée
        // qu'au commit, deux lignes valideraient ensemble le même IMEI.
        if (phoneIds.Count != phoneIds.Distinct().Count())
            throw new BusinessException("Un même téléphone figure deux fois sur le ticket.");
        var units = await db.PhoneUnits.Where(u => phoneIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id);

        // 2) Construction des lignes AVEC le coût figé (PMP) — jamais de « coût moyen global »
        //    recalculé : il masquerait la baisse du prix d'achat et fausserait la marge.
        var soldUnits = new List<(SaleLine Line, PhoneUnit Unit)>();
        var sale = new Sale
        {
            Guid = req.SaleGuid,
            Status = SaleStatus.Completed,
            CreatedAt = Now,
            CompletedAt = Now,
            UserId = user.Id,
            CustomerId = req.CustomerId,
            CashSessionId = session.Id,
            PaymentMethodId = payment.Id
        };

        // Re-vérification de disponibilité : le ticket a pu être mis en attente
        // il y a longtemps ; un article peut s'être désactivé ou une unité avoir disparu.
        foreach (var rl in req.Lines)
        {
            if (!products.TryGetValue(rl.ProductId, out var product))
                throw new BusinessException("Produit introuvable sur le ticket.");
            if (!product.IsActive)
                throw new BusinessException($"« {product.Name} » est désactivé.");
            var category = product.Category;              // inclus ci-dessus
            if (category is not null && !category.IsActive)
                throw new BusinessException($"La catégorie de « {product.Name} » est désactivée.");

            PhoneUnit? unit = null;
            // A line that names a unit is treated as a phone even if the product kind says
            // otherwise, so a unit can never be sold silently as plain stock.
            if (product.Kind == ProductKind.Phone || rl.PhoneUnitId is not null)
            {
                // The unit must belong to the line's product; otherwise a scanned IMEI of a cheap
                // model could be sold at another product's price.
                if (rl.PhoneUnitId is null || !units.TryGetValue(rl.PhoneUnitId.Value, out unit)
                    || unit.ProductId != product.Id)
                    throw new BusinessException($"« {product.Name} » : appareil (IMEI) introuvable sur le ticket.");
                if (unit.Status != PhoneStatus.InStock)
                    throw new BusinessException($"L'appareil {unit.InternalCode} n'est plus disponible " +
                        $"({(unit.Status == PhoneStatus.Sold ? "vendu" : "réservé")}).");
                // Quantity is forced to 1 because the unit is marked sold once; a quantity of 2
                // would take two from stock while only one device changes status.
                if (rl.Quantity != 1) throw new BusinessException("Un téléphone se vend à l'unité.");
            }

            // A phone's own price and cost win over the product's, so two units of the same model
            // can sell with different margins.
            var unitPrice = unit?.SalePrice ?? product.SalePrice;
            var gross = Money.Round(rl.Quantity * unitPrice);
            // Checked per line against the rounded gross, so LineTotal is never negative; a
            // discount equal to the gross gives a free line.
            if (rl.Discount > gross)
                throw new BusinessException($"Remise supérieure au montant de « {product.Name} ».");

            var line = new SaleLine
            {
                ProductId = product.Id,
                ProductName = unit is null ? product.Name : $"{product.Name} — IMEI {unit.Imei1}",
                Barcode = unit?.Imei1 ?? rl.Barcode,
                PhoneUnitId = unit?.Id,
                Quantity = rl.Quantity,
                UnitPrice = unitPrice,
                UnitCost = unit?.PurchasePrice ?? product.PurchasePrice,
                Discount = Money.Round(rl.Discount),
                LineTotal = gross - Money.Round(rl.Discount)
            };
            sale.Lines.Add(line);
            if (unit is not null) soldUnits.Add((line, unit));
        }

        // 3) Stock disponible (seuil éventuel)
        if (settings.BlockOutOfStockSales)
            foreach (var g in sale.Lines.GroupBy(l => l.ProductId))
                if (products[g.Key].Quantity < g.Sum(l => l.Quantity))
                    throw new BusinessException($"Stock insuffisant pour « {products[g.Key].Name} ».");

        // 4) Totaux
        sale.Subtotal = sale.Lines.Sum(l => Money.Round(l.Quantity * l.UnitPrice));
        // Summing the already rounded line discounts keeps Total equal to the sum of LineTotal;
        // for example lines of 1000.00 and 500.00 with discounts 100.00 and 0 give Subtotal
        // 1500.00, DiscountTotal 100.00, Total 1400.00.
        sale.DiscountTotal = sale.Lines.Sum(l => l.Discount);
        sale.Total = sale.Subtotal - sale.DiscountTotal;
        sale.TotalCost = Money.Round(sale.Lines.Sum(l => l.Quantity * l.UnitCost));
        // Montant reçu et monnaie : copies propres à la vente, JAMAIS recalculées
        // depuis la caisse — un ajustement de caisse écraserait sinon l'historique.
        if (payment.Kind == PaymentKind.Cash)
        {
            // For example a total of 1400.00 paid with 2000.00 stores AmountReceived 2000.00 and
            // ChangeGiven 600.00; for non-cash methods the amount is taken as exact and no change
            // is recorded.
            if (req.AmountReceived < sale.Total)
                throw new BusinessException("Montant reçu insuffisant.");
            sale.AmountReceived = req.AmountReceived;
            sale.ChangeGiven = req.AmountReceived - sale.Total;
        }
        else
            sale.AmountReceived = sale.Total;

        sale.Number = await db.NextNumberAsync("V", Now);   // compteur atomique, anti-doublon
        db.Sales.Add(sale);

        // Retirer la prévente reprise AVEC l'encaissement : une transaction où l'on ne
        // validerait la vente que pour échouer sur la suppression (ou inversement)
        // produirait soit une vente fantôme, soit une liste de caisse qui se vide seule.
        if (req.HeldSaleId is { } heldId)
        {
            // A missing or already removed held ticket is ignored, so completing a ticket whose
            // hold was deleted elsewhere still goes through.
            if (await db.Sales.FirstOrDefaultAsync(x => x.Id == heldId && x.Status == SaleStatus.Hold) is { } held)
                db.Sales.Remove(held);
        }

        // This first save is needed before the stock pass: sale.Id and each line Id are only known
        // afterwards, and the movements and phone units point to them.
        await db.SaveChangesAsync();                        // attribue les Id

        // 5) Stock + mouvements : MÊME contexte, donc MÊME transaction.
        //    Atomique : jamais de vente enregistrée sans impact stock, ni l'inverse.
        foreach (var line in sale.Lines)
            db.ApplyStock(products[line.ProductId], -line.Quantity,
                StockMovementType.Sale, user.Id, Now, sale.Number,
                unitCost: line.UnitCost, saleId: sale.Id);

        foreach (var (line, unit) in soldUnits)
        {
            unit.Status = PhoneStatus.Sold;
            unit.SaleLineId = line.Id;
            unit.UpdatedAt = Now;
        }

        db.Audit(user.Id, "Vente", $"{sale.Number} — {sale.Total:N2} DA ({payment.Name})", Now);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Navigation properties are set on the returned object so the caller can print the ticket
        // without reloading it.
        sale.PaymentMethod = payment;
        sale.User = user;
        return sale;
    }
}
