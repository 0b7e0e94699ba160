/*
 * Records stock changes for non-phone products and reads them back. AdjustAsync turns an operation
 * and quantity into a signed delta, passes it to the context's ApplyStock, adds an audit entry,
 * and saves both inside one transaction. HistoryAsync lists recorded movements with optional
 * filters. AlertsAsync builds low-stock and expiry warnings from active products, following the
 * current settings. StockValueAsync totals quantity times purchase price.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>
/// Stock operations on non-phone products, with history, alerts and valuation; every mutation
/// requires Permission.Stock.
/// </summary>
public sealed class StockService : ServiceBase
{
    private SettingsService _settings;
    public StockService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c, SettingsService settings) : base(f, s, c) { _settings = settings; }

    public async Task<StockMovement> AdjustAsync(int productId, StockOperation op, decimal quantity, string? reason)
    {
        var user = Session.Require(Permission.Stock);
        // Exit, Correction and Inventory need a non-blank reason; Entry may leave it empty.
        if ((op == StockOperation.Exit || op == StockOperation.Correction || op == StockOperation.Inventory) && string.IsNullOrWhiteSpace(reason))
            throw new BusinessException("Le motif est obligatoire.");
        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        // The product is loaded inside the transaction, so the Inventory delta below is computed
        // from the quantity read here.
        var p = await db.Products.FirstOrDefaultAsync(x => x.Id == productId) ?? throw new BusinessException("Produit introuvable.");
        if (p.Kind == ProductKind.Phone) throw new BusinessException("Le stock d'un téléphone se gère appareil par appareil (module Téléphones ou achat avec IMEI).");
        (decimal delta, StockMovementType type) = op switch
        {
            StockOperation.Entry when quantity > 0 => (quantity, StockMovementType.In),
            StockOperation.Exit when quantity > 0 => (-quantity, StockMovementType.Out),
            StockOperation.Correction when quantity != 0 => (quantity, StockMovementType.Adjustment),
            StockOperation.Inventory when quantity >= 0 => (quantity - p.Quantity, StockMovementType.Inventory),
            _ => throw new BusinessException("Quantité invalide.")
        };
        // The delta is signed. Inventory sets an absolute count: with 7 on hand and quantity 5,
        // the delta is -2. Correction accepts either sign but not zero, and Exit negates its
        // positive quantity.
        var m = db.ApplyStock(p, delta, type, user.Id, Now, reason?.Trim());
        db.Audit(user.Id, $"Stock : {type}", $"{p.Name} {delta:+0.###;-0.###}", Now);
        // Saving before the commit keeps the movement and its audit row together.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return m;
    }

    public async Task<List<StockMovement>> HistoryAsync(int? productId = null, DateTime? from = null, DateTime? to = null, int take = 1000)
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        var q = db.StockMovements.AsNoTracking().Include(m => m.Product).Include(m => m.User).AsQueryable();
        if (productId.HasValue) q = q.Where(m => m.ProductId == productId);
        if (from.HasValue) q = q.Where(m => m.CreatedAt >= from);
        // from is inclusive and to is exclusive, so passing midnight of the next day covers a
        // whole day.
        if (to.HasValue) q = q.Where(m => m.CreatedAt < to);
        // Newest movements come first by Id, capped at take rows.
        return await q.OrderByDescending(m => m.Id).Take(take).ToListAsync();
    }

    public async Task<List<StockAlert>> AlertsAsync()
    {
        var cfg = await _settings.GetAsync();
        await using var db = await DbAsync();
        var products = await db.Products.AsNoTracking().Include(p => p.Category).Include(p => p.Unit)
            .Where(p => p.IsActive).ToListAsync();
        var list = new List<StockAlert>();
        if (cfg.LowStockAlerts)
        {
            list.AddRange(products.Where(p => p.State == StockState.Out).Select(p => new StockAlert(p, "Rupture", "Rupture de stock")));
            list.AddRange(products.Where(p => p.State == StockState.Low).Select(p => new StockAlert(p, "Faible", $"Stock faible ({p.Quantity:0.###} ≤ {p.MinStock:0.###})")));
        }
        if (cfg.ExpiryEnabled)
        {
            // With ExpiryAlertDays 30, the alert covers dates up to 30 days after today, plus any
            // already past; the message tells the two apart.
            var limit = Now.Date.AddDays(cfg.ExpiryAlertDays);
            list.AddRange(products.Where(p => p.ExpiryDate is { } d && d <= limit)
                .Select(p => new StockAlert(p, "Péremption", p.ExpiryDate! < Now.Date ? $"Périmé depuis le {p.ExpiryDate:dd/MM/yyyy}" : $"Expire le {p.ExpiryDate:dd/MM/yyyy}")));
        }
        return list;
    }

    public async Task<decimal> StockValueAsync()
    {
        await using var db = await DbAsync();
        var rows = await db.Products.AsNoTracking().Where(p => p.IsActive && p.Quantity > 0).Select(p => new { p.Quantity, p.PurchasePrice }).ToListAsync();
        // The sum runs in memory over rows with positive quantity only, so zero or negative stock
        // adds nothing.
        return rows.Sum(r => r.Quantity * r.PurchasePrice);
    }
}
