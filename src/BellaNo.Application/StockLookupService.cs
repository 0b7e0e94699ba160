/*
 * Provides read-only queries for the stock and purchase screens. Each method checks a permission
 * on the session first, then opens a fresh context. It runs an AsNoTracking query, so the returned
 * entities are detached from any context.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Lectures d'écran (listes / recherches) de stock et d'achats, pour que l'UI
/// n'ait aucune requête EF embarquée dans le code-behind.</summary>
public sealed class StockLookupService : ServiceBase
{
    public StockLookupService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c)
        : base(f, s, c) { }

    /// <summary>Produits actifs + catégorie/unité/codes-barres (stock).</summary>
    public async Task<List<Product>> StockListAsync()
    {
        Session.Require(Permission.Stock);
        await using var db = await DbAsync();
        // Returns only active products, sorted by name, with category, unit and barcodes loaded.
        return await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit).Include(p => p.Barcodes)
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>Recherche produit pour une saisie d'achat (nom, réf, code-barres…).</summary>
    public async Task<List<Product>> SearchForPurchaseAsync(string text, int take = 12)
    {
        Session.Require(Permission.Purchases);
        // Blank or whitespace input returns an empty list without opening a context.
        if (string.IsNullOrWhiteSpace(text)) return [];
        // For example, " abc " becomes "%abc%", which matches a name, a reference or any barcode
        // containing abc; % or _ typed by the user act as LIKE wildcards.
        var like = "%" + text.Trim() + "%";
        await using var db = await DbAsync();
        return await db.Products.AsNoTracking()
            .Include(p => p.Unit)
            .Where(p => p.IsActive && (EF.Functions.Like(p.Name, like)
                || EF.Functions.Like(p.Reference, like)
                || p.Barcodes.Any(b => EF.Functions.Like(b.Code, like))))
            .OrderBy(p => p.Name)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>Achats d'un fournisseur (historique), lignes incluses.</summary>
    public async Task<List<Purchase>> SupplierPurchasesAsync(int supplierId)
    {
        // This history is gated by CostPrices, not by Purchases.
        Session.Require(Permission.CostPrices);
        await using var db = await DbAsync();
        return await db.Purchases.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => p.SupplierId == supplierId)
            .OrderByDescending(p => p.Id)
            .ToListAsync();
    }
}

/// <summary>
/// Pairs a product with a free-form kind label and a display message.
/// </summary>
public sealed record StockAlert(Product Product, string Kind, string Message);
