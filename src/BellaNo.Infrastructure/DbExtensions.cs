using BellaNo.Domain;

namespace BellaNo.Infrastructure;

public static class DbExtensions
{
    /// <summary>Ajoute une entrée au journal d'audit (enregistrée avec le prochain SaveChanges).</summary>
    public static AuditEntry Audit(this ClickDbContext db, int? userId, string action, string? details = null, DateTime? at = null)
    {
        var entry = new AuditEntry { UserId = userId, Action = action, Details = details, CreatedAt = at ?? DateTime.Now };
        db.AuditEntries.Add(entry);
        return entry;
    }

    /// <summary>Seul chemin qui change le stock : la quantité bouge et le mouvement est noté.</summary>
    public static StockMovement ApplyStock(this ClickDbContext db, Product product, decimal delta, StockMovementType type,
        int userId, DateTime now, string? reason, decimal? unitCost = null,
        int? saleId = null, int? returnId = null, int? purchaseId = null)
    {
        product.Quantity += delta;
        product.UpdatedAt = now;
        var movement = new StockMovement
        {
            ProductId = product.Id, Type = type, Quantity = delta, UnitCost = unitCost, UserId = userId,
            CreatedAt = now, Reason = reason, SaleId = saleId, ReturnId = returnId, PurchaseId = purchaseId,
        };
        db.StockMovements.Add(movement);
        return movement;
    }

    /// <summary>Numéro suivant d'une série annuelle : « V2026-000001 », puis « V2026-000002 »…</summary>
    public static async Task<string> NextNumberAsync(this ClickDbContext db, string prefix, DateTime now)
    {
        var name = $"{prefix}{now.Year}";
        var counter = await db.Counters.FindAsync(name) ?? db.Counters.Add(new Counter { Name = name }).Entity;
        counter.Value++;
        return $"{name}-{counter.Value:D6}";
    }
}
