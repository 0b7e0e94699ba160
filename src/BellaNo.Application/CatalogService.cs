/*
 * Manages the product catalogue and its neighbours: categories, units, products with their
 * barcodes and pack codes, suppliers and customers. Every method opens its own database context
 * through DbAsync and disposes it before returning. Read methods use no-tracking queries. Most
 * write methods first call Session.Require, then change tracked entities, add an audit entry and
 * save once. Product creation and update run the input through Validate, CheckBarcodesAsync and
 * CheckDuplicateNameAsync before Apply copies the fields, so a rejected input changes nothing.
 * Scanning resolves a code first as a product or pack barcode, then as a product reference.
 * Internal barcodes come from a stored counter that advances until the code is used by no product
 * and no phone.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Catalogues : catégories (héritage), unités, produits et codes-barres (conditionnements).</summary>
public sealed class CatalogService : ServiceBase
{
    /// <summary>
    /// The three dependencies are passed straight to the base class; this class keeps no state of
    /// its own between calls.
    /// </summary>
    public CatalogService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    // ------------------------------------------------------------------ Catégories

    public async Task<List<Category>> ListCategoriesAsync(bool includeInactive = false)
    {
        // The context is disposed when the method ends, so the returned categories are detached
        // snapshots, which is why tracking is turned off.
        await using var db = await DbAsync();
        var q = db.Categories.AsNoTracking().AsQueryable();
        if (!includeInactive) q = q.Where(x => x.IsActive);
        // Name breaks ties between equal SortOrder values. MoveCategoryAsync uses the same
        // ordering, so a move acts on the order the user sees.
        return await q.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
    }

    /// <summary>Crée ou modifie une catégorie ; refuse qu'une catégorie soit son propre parent.</summary>
    public async Task<Category> SaveCategoryAsync(int? id, string name, string? description,
        int? parentId, string? icon, string? color, bool isActive)
    {
        // The returned user is the one whose Id is written to the audit entry.
        var user = Session.Require(Permission.Products);
        await using var db = await DbAsync();
        // From here on, name holds the value returned by Required, and that value is what the
        // uniqueness check and the entity use.
        name = Required(name, "Nom");
        // A category cannot be its own parent, nor be placed under one of its own descendants:
        // the new parent's ancestors are walked up to the root.
        if (parentId is not null && parentId == id)
            throw new BusinessException("Une catégorie ne peut pas être son propre parent.");
        // The loop walks from the proposed parent up to the root, one query per level, and stops
        // at a null ParentId. Example: saving category 5 under 8, where 8 sits under 5, visits 8
        // and then 5, and throws. A new category (id null) has no descendants, so the loop is
        // skipped.
        for (var ancestor = parentId; id is not null && ancestor is not null;
             ancestor = await db.Categories.Where(x => x.Id == ancestor).Select(x => x.ParentId).FirstOrDefaultAsync())
            if (ancestor == id)
                throw new BusinessException("Une catégorie ne peut pas être placée sous une de ses sous-catégories.");
        // Names only need to be unique among siblings, so "Coques" may exist under two different
        // parents. id ?? 0 keeps the edited category from matching itself; a new category is
        // compared against Id 0.
        if (await db.Categories.AnyAsync(x => x.Name == name && x.ParentId == parentId && x.Id != (id ?? 0)))
            throw new BusinessException("Une catégorie porte déjà ce nom.");

        Category cat;
        if (id is null)
        {
            // A new category goes after its siblings. With sibling orders 0, 1 and 4 it gets 5.
            // With no siblings, the nullable Max yields null, which becomes -1, so the category
            // gets 0.
            var order = await db.Categories.Where(x => x.ParentId == parentId)
                .Select(x => (int?)x.SortOrder).MaxAsync() ?? -1;
            cat = db.Categories.Add(new Category { SortOrder = order + 1 }).Entity;
        }
        else
        {
            // FirstAsync throws when the id does not exist, so an unknown id never creates a new
            // row.
            cat = await db.Categories.FirstAsync(x => x.Id == id);
        }
        cat.Name = name;
        cat.Description = description?.Trim();
        // Moving an existing category under another parent keeps its old SortOrder. It may then
        // tie with a new sibling until MoveCategoryAsync renumbers them.
        cat.ParentId = parentId;
        cat.Icon = icon;
        cat.Color = color;
        cat.IsActive = isActive;
        // The audit text depends on the isActive flag. The audit entry and the category are
        // written by the single save below.
        db.Audit(user.Id, isActive ? "Catégorie enregistrée" : "Catégorie désactivée", name, Now);
        await db.SaveChangesAsync();
        return cat;
    }

    public async Task SetCategoryActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.Products);
        await using var db = await DbAsync();
        // FirstAsync throws for an unknown id, before anything is changed.
        var cat = await db.Categories.FirstAsync(x => x.Id == id);
        cat.IsActive = active;
        db.Audit(user.Id, active ? "Catégorie réactivée" : "Catégorie désactivée", cat.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Monte (-1) ou descend (+1) une catégorie parmi sa fratrie.</summary>
    public async Task MoveCategoryAsync(int id, int direction)
    {
        Session.Require(Permission.Products);
        await using var db = await DbAsync();
        var cat = await db.Categories.FirstAsync(x => x.Id == id);
        // The context resolves identity, so the list holds the same tracked instance as cat, and
        // IndexOf below finds it.
        var siblings = await db.Categories.Where(x => x.ParentId == cat.ParentId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync();
        var i = siblings.IndexOf(cat);
        // Math.Sign turns any direction into a single step. For example, 5 behaves like +1. A
        // direction of 0 swaps the item with itself, and the siblings are still renumbered.
        var j = i + Math.Sign(direction);
        // Moving the first item up or the last item down is a silent no-op, and nothing is saved.
        if (j < 0 || j >= siblings.Count) return;
        (siblings[i], siblings[j]) = (siblings[j], siblings[i]);
        // The whole sibling group is renumbered 0..n-1, which also removes gaps and ties. Example:
        // orders 0, 2, 2 with the last item moved up become 0, 1, 2 in the new order.
        for (var k = 0; k < siblings.Count; k++) siblings[k].SortOrder = k;
        // Unlike the other category writes, a move records no audit entry.
        await db.SaveChangesAsync();
    }

    // ------------------------------------------------------------------ Unités

    public async Task<List<Unit>> ListUnitsAsync()
    {
        await using var db = await DbAsync();
        // Only active units are listed, in creation (Id) order.
        return await db.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.Id).ToListAsync();
    }

    public async Task<Unit> AddUnitAsync(string name, string symbol, bool allowsDecimal)
    {
        Session.Require(Permission.Products);
        await using var db = await DbAsync();
        name = Required(name, "Nom de l'unité");
        // Unit names are unique across all units, active or not.
        if (await db.Units.AnyAsync(u => u.Name == name))
            throw new BusinessException("Cette unité existe déjà.");
        // An empty symbol falls back to the unit name.
        var unit = db.Units.Add(new Unit
        {
            Name = name,
            Symbol = string.IsNullOrWhiteSpace(symbol) ? name : symbol.Trim(),
            AllowsDecimal = allowsDecimal
        }).Entity;
        await db.SaveChangesAsync();
        return unit;
    }

    // ------------------------------------------------------------------ Produits

    /// <summary>Recherche d'articles pour la caisse et le stock : nom, référence ou code-barres.</summary>
    public async Task<List<Product>> SearchProductsAsync(string? text = null, int? categoryId = null,
        bool includeInactive = false, int take = 500, ProductKind? kind = null)
    {
        // Unlike GetProductAsync and FindByBarcodeAsync, this search requires the Products
        // permission.
        Session.Require(Permission.Products);
        await using var db = await DbAsync();
        var q = db.Products.AsNoTracking()
            .Include(p => p.Barcodes).Include(p => p.Unit)
            .Include(p => p.Category).Include(p => p.SubCategory).Include(p => p.Supplier)
            .AsQueryable();
        if (kind is not null) q = q.Where(p => p.Kind == kind);
        if (!includeInactive) q = q.Where(p => p.IsActive);
        if (categoryId is not null)
            q = q.Where(p => p.CategoryId == categoryId || p.SubCategoryId == categoryId);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The trimmed text is wrapped in % so it matches anywhere in a field. A scanned
            // barcode fragment therefore also finds the product through its Barcodes.
            var t = $"%{text.Trim()}%";
            q = q.Where(p => EF.Functions.Like(p.Name, t)
                          || EF.Functions.Like(p.Reference, t)
                          || EF.Functions.Like(p.Brand, t)
                          || EF.Functions.Like(p.CompatibleModels!, t)
                          || p.Barcodes.Any(b => EF.Functions.Like(b.Code, t)));
        }
        // The cap is applied after sorting by name, so at most take rows, alphabetically first,
        // are returned (500 by default).
        return await q.OrderBy(p => p.Name).Take(take).ToListAsync();
    }

    public async Task<Product?> GetProductAsync(int id)
    {
        await using var db = await DbAsync();
        // Only barcodes, category and unit are loaded here; subcategory and supplier stay null on
        // the result.
        return await db.Products.AsNoTracking()
            .Include(p => p.Barcodes).Include(p => p.Category).Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    /// <summary>Recherche exacte par code-barres (scan) : tout conditionnement, puis la fiche elle-même.</summary>
    public async Task<Product?> FindByBarcodeAsync(string code)
    {
        code = code.Trim();
        if (code.Length == 0) return null;
        await using var db = await DbAsync();
        // A barcode match ignores IsActive, so an inactive product can still be found by its
        // barcode.
        var product = await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Barcodes.Any(b => b.Code == code));
        // The reference fallback only finds active products.
        product ??= await db.Products.AsNoTracking()
            .Include(p => p.Category).Include(p => p.Unit)
            .FirstOrDefaultAsync(p => p.Reference == code && p.IsActive);
        return product;
    }

    /// <summary>Lecture douchette : résout un code vers (produit, équivalent en unités de base).</summary>
    public async Task<(Product Product, decimal Quantity)?> ScanLookupAsync(string code)
    {
        code = code.Trim();
        if (code.Length == 0) return null;
        await using var db = await DbAsync();
        // The barcode row is read directly because its PackQuantity is needed. Example: a carton
        // code with PackQuantity 12 returns the product with quantity 12.
        var pack = await db.ProductBarcodes.AsNoTracking()
            .Include(b => b.Product).ThenInclude(p => p.Category)
            .Include(b => b.Product).ThenInclude(p => p.Unit)
            .FirstOrDefaultAsync(b => b.Code == code);
        // The property pattern guards against a barcode row whose Product did not load.
        if (pack?.Product is { } p) return (p, pack.PackQuantity);
        // When no barcode row matches, FindByBarcodeAsync repeats the barcode search and then
        // tries the reference. Any product found that way counts as one base unit.
        var product = await FindByBarcodeAsync(code);
        return product is null ? null : (product, 1m);
    }

    public async Task<Product> CreateProductAsync(ProductInput input)
    {
        var user = Session.Require(Permission.Products);
        Validate(input);
        await using var db = await DbAsync();
        // The transaction spans two saves: the product with its barcodes, then the initial stock
        // and the audit entry. If either step throws, the commit is skipped and disposing the
        // transaction rolls it back.
        var tx = await db.Database.BeginTransactionAsync();
        try
        {
            // productId is null here, so every code is checked against all existing products.
            var codes = await CheckBarcodesAsync(db, AllCodes(input), null);
            await CheckDuplicateNameAsync(db, input.Name, null);
            // Phone models start with zero stock, because their stock is built one device at a
            // time.
            if (input.Kind == ProductKind.Phone && input.InitialQuantity != 0)
                throw new BusinessException(
                    "Le stock d'un modèle de téléphone se constitue appareil par appareil (IMEI).");
            var p = new Product { CreatedAt = Now, UpdatedAt = Now };
            Apply(p, input);
            // Prices are set outside Apply. UpdateProductAsync sets them only after its owner
            // check and price audit.
            p.PurchasePrice = input.PurchasePrice;
            p.SalePrice = input.SalePrice;
            p.Barcodes = codes.Select(c => new ProductBarcode
            {
                Code = c.Code, PackQuantity = c.Quantity
            }).ToList();
            db.Products.Add(p);
            // The first save gives p its database key before the stock movement and the audit are
            // recorded.
            await db.SaveChangesAsync();

            if (input.InitialQuantity != 0)
                db.ApplyStock(p, input.InitialQuantity, StockMovementType.InitialStock, user.Id, Now, "Stock initial");
            db.Audit(user.Id, "Création produit", $"{p.Name} — achat {input.PurchasePrice} / vente {input.SalePrice}", Now);
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return p;
        }
        finally { await tx.DisposeAsync(); }
    }

    public async Task<Product> UpdateProductAsync(int id, ProductInput input)
    {
        var user = Session.Require(Permission.Products);
        Validate(input);
        await using var db = await DbAsync();
        var p = await db.Products.Include(x => x.Barcodes).FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new BusinessException("Produit introuvable.");
        // Seul le propriétaire modifie les prix d'achat et de vente.
        if (p.SalePrice != input.SalePrice || p.PurchasePrice != input.PurchasePrice)
        {
            // Non-owners may still save the product, as long as both prices are sent back
            // unchanged.
            if (!user.IsOwner) throw new PermissionDeniedException("Seul le propriétaire peut modifier les prix.");
        }
        // Passing id lets the product keep its own codes without being reported as a conflict with
        // itself.
        var codes = await CheckBarcodesAsync(db, AllCodes(input), id);
        await CheckDuplicateNameAsync(db, input.Name, id);
        // Un modèle se rattache au portefeuille : il ne quitte le type Téléphone qu'une fois
        // tous ses appareils retirés. Le stock ne se change pas ici (il passe par l'inventaire),
        // il doit donc rester à zéro pour figurer comme fiche Téléphone.
        if (p.Kind == ProductKind.Phone && input.Kind != ProductKind.Phone
            && await db.PhoneUnits.AnyAsync(u => u.ProductId == id))
            throw new BusinessException(
                "Ce modèle possède des appareils enregistrés : il doit rester un téléphone.");
        if (p.Kind != ProductKind.Phone && input.Kind == ProductKind.Phone && p.Quantity != 0)
            throw new BusinessException(
                "Remettez le stock à zéro avant de transformer cette fiche en téléphone.");
        // The audit is built before Apply so it captures the old prices next to the new ones.
        if (p.SalePrice != input.SalePrice || p.PurchasePrice != input.PurchasePrice)
            db.Audit(user.Id, "Changement de prix",
                $"{p.Name} : achat {p.PurchasePrice}→{input.PurchasePrice}, vente {p.SalePrice}→{input.SalePrice}", Now);

        Apply(p, input);
        p.PurchasePrice = input.PurchasePrice;
        p.SalePrice = input.SalePrice;
        p.UpdatedAt = Now;

        // Codes missing from the input are dropped. Example: stored A and B with input B and C
        // leaves B (quantity updated) and adds C.
        p.Barcodes.RemoveAll(b => codes.All(c => c.Code != b.Code));
        foreach (var c in codes)
        {
            // Existing codes keep their row; only the pack quantity is overwritten.
            var existing = p.Barcodes.FirstOrDefault(b => b.Code == c.Code);
            if (existing is null)
                p.Barcodes.Add(new ProductBarcode { Code = c.Code, PackQuantity = c.Quantity });
            else
                existing.PackQuantity = c.Quantity;
        }
        db.Audit(user.Id, "Modification produit", p.Name, Now);
        // One save writes the product, the barcode changes and both audit entries together.
        await db.SaveChangesAsync();
        return p;
    }

    public async Task SetProductActiveAsync(int id, bool active)
    {
        var user = Session.Require(Permission.Products);
        await using var db = await DbAsync();
        // FirstAsync throws for an unknown id, before anything is changed.
        var p = await db.Products.FirstAsync(x => x.Id == id);
        p.IsActive = active;
        p.UpdatedAt = Now;
        db.Audit(user.Id, active ? "Produit réactivé" : "Produit désactivé", p.Name, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The helpers' return values are discarded. The trimmed values are produced later by Apply.
    /// </summary>
    private static void Validate(ProductInput input)
    {
        Required(input.Name, "Nom");
        NonNegative(input.PurchasePrice, "Prix d'achat");
        NonNegative(input.SalePrice, "Prix de vente");
        NonNegative(input.MinStock, "Stock minimum");
    }

    /// <summary>
    /// Prices, stock quantity, barcodes and CreatedAt are left to the callers.
    /// </summary>
    private static void Apply(Product p, ProductInput i)
    {
        p.Name = i.Name.Trim();
        p.Kind = i.Kind;
        p.Color = string.IsNullOrWhiteSpace(i.Color) ? null : i.Color.Trim();
        p.CompatibleModels = string.IsNullOrWhiteSpace(i.CompatibleModels) ? null : i.CompatibleModels.Trim();
        // Quality is kept only for spare parts, whose editor offers the qualities of the settings;
        // for any other kind it is cleared, even if text was entered.
        p.Quality = i.Kind == ProductKind.Part && !string.IsNullOrWhiteSpace(i.Quality)
            ? i.Quality.Trim() : null;
        p.Reference = string.IsNullOrWhiteSpace(i.Reference) ? null : i.Reference.Trim();
        p.CategoryId = i.CategoryId;
        p.SubCategoryId = i.SubCategoryId;
        // Brand and Description are only trimmed. Blank text stays an empty string rather than
        // null, unlike Color, CompatibleModels and Reference.
        p.Brand = i.Brand?.Trim();
        p.Description = i.Description?.Trim();
        p.MinStock = i.MinStock;
        p.UnitId = i.UnitId;
        p.SupplierId = i.SupplierId;
        p.PhotoPath = i.PhotoPath;
        p.ExpiryDate = i.ExpiryDate;
        p.IsActive = i.IsActive;
    }

    /// <summary>
    /// Plain barcodes count as one unit, and pack codes follow them. If a code appears in both
    /// lists, the pack entry comes last and wins in CheckBarcodesAsync.
    /// </summary>
    private static IEnumerable<PackBarcode> AllCodes(ProductInput input) =>
        input.Barcodes.Select(b => new PackBarcode(b, 1m)).Concat(input.PackBarcodes);

    /// <summary>Valide une liste de codes-barres : non vide, pas de doublon, quantité &gt; 0, non attribuée ailleurs.</summary>
    private static async Task<List<PackBarcode>> CheckBarcodesAsync(ClickDbContext db,
        IEnumerable<PackBarcode> barcodes, int? productId)
    {
        // Codes are trimmed, blanks dropped and duplicates collapsed, keeping the last entry.
        // Example: ("123",1) then ("123",6) leaves ("123",6).
        var codes = barcodes.Select(b => b with { Code = b.Code.Trim() })
            .Where(b => b.Code.Length > 0).GroupBy(b => b.Code).Select(g => g.Last()).ToList();
        // The quantity check runs before any database query, so a zero or negative pack fails
        // fast.
        if (codes.Any(c => c.Quantity <= 0))
            throw new BusinessException("La quantité d'un conditionnement doit être supérieure à 0.");
        foreach (var code in codes.Select(c => c.Code))
        {
            // Only codes belonging to another product conflict; for a new product, productId ?? 0
            // means every owner counts.
            var owner = await db.ProductBarcodes.Where(b => b.Code == code && b.ProductId != (productId ?? 0))
                .Select(b => b.Product.Name).FirstOrDefaultAsync();
            if (owner is not null)
                throw new BusinessException($"Le code-barres {code} est déjà attribué à « {owner} ».");

            // Un code qui a la forme d'un EAN/UPC doit porter une clé de contrôle correcte :
            // une simple inversion de chiffres produit un code qui ne désigne pas le bon produit.
            if (Barcodes.LooksLikeGs1(code) && !Barcodes.Gs1Valid(code))
                throw new BusinessException($"Le code {code} n'est pas un EAN/UPC valide (clé de contrôle). " +
                                            "Vérifiez la saisie ou scannez-le.");

            // Le portefeuille se scanne aussi à la caisse et aux sorties : un IMEI ne peut donc
            // pas coexister avec un code-barres produit.
            var phone = await db.PhoneUnits.AnyAsync(u => u.Imei1 == code || u.Imei2 == code
                                                       || u.InternalCode == code);
            if (phone)
                throw new BusinessException($"Le code {code} identifie déjà un téléphone enregistré.");
        }
        return codes;
    }

    /// <summary>Crée ou modifie un fournisseur.</summary>
    public async Task<Supplier> SaveSupplierAsync(int? id, PartyInput input)
    {
        var user = Session.Require(Permission.Purchases);
        await using var db = await DbAsync();
        // A null id adds a new supplier. Any other id must exist, or FirstAsync throws.
        var s = id is null ? db.Suppliers.Add(new Supplier { CreatedAt = Now }).Entity
                           : await db.Suppliers.FirstAsync(x => x.Id == id);
        s.Name = Required(input.Name, "Nom");
        s.Phone = input.Phone?.Trim();
        s.Address = input.Address?.Trim();
        s.Notes = input.Notes?.Trim();
        // The supplier is saved with whatever active state the input carries, so this method can
        // also deactivate it.
        s.IsActive = input.IsActive;
        db.Audit(user.Id, "Fournisseur enregistré", s.Name, Now);
        await db.SaveChangesAsync();
        return s;
    }

    /// <summary>Crée ou modifie un client (carnet de crédit clients).</summary>
    public async Task<Customer> SaveCustomerAsync(int? id, PartyInput input)
    {
        // Customers use the Clients permission, while suppliers use Purchases.
        var user = Session.Require(Permission.Clients);
        await using var db = await DbAsync();
        var c = id is null ? db.Customers.Add(new Customer { CreatedAt = Now }).Entity
                           : await db.Customers.FirstAsync(x => x.Id == id);
        c.Name = Required(input.Name, "Nom");
        c.Phone = input.Phone?.Trim();
        c.Address = input.Address?.Trim();
        c.Notes = input.Notes?.Trim();
        c.IsActive = input.IsActive;
        db.Audit(user.Id, "Client enregistré", c.Name, Now);
        await db.SaveChangesAsync();
        return c;
    }

    /// <summary>Historique des ventes d'un client — base de la fidélisation.</summary>
    public async Task<List<Sale>> CustomerHistoryAsync(int customerId)
    {
        Session.Require(Permission.Clients);
        await using var db = await DbAsync();
        // Cancelled sales are excluded, and the highest Id comes first, newest first.
        return await db.Sales.AsNoTracking().Include(s => s.Lines)
            .Where(s => s.CustomerId == customerId && s.Status != SaleStatus.Cancelled)
            .OrderByDescending(s => s.Id).ToListAsync();
    }

    /// <summary>Liste les fournisseurs.</summary>
    public async Task<List<Supplier>> ListSuppliersAsync(bool includeInactive = false)
    {
        await using var db = await DbAsync();
        // The flag is evaluated inside the query, so one expression covers both the active-only
        // and the full list.
        return await db.Suppliers.AsNoTracking()
            .Where(x => includeInactive || x.IsActive).OrderBy(x => x.Name).ToListAsync();
    }

    /// <summary>Liste les clients, filtrés sur le nom ou le téléphone.</summary>
    public async Task<List<Customer>> ListCustomersAsync(string? text = null, bool includeInactive = false)
    {
        await using var db = await DbAsync();
        var q = db.Customers.AsNoTracking().Where(x => includeInactive || x.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = $"%{text.Trim()}%";
            // Customers are matched on name or phone, with the same anywhere-in-the-field pattern
            // as the product search.
            q = q.Where(x => EF.Functions.Like(x.Name, t) || EF.Functions.Like(x.Phone, t));
        }
        return await q.OrderBy(x => x.Name).ToListAsync();
    }

    /// <summary>
    /// Prochain code-barres interne au format EAN-13, tiré d'un compteur qui progresse de 1
    /// jusqu'à obtenir un code libre (ni code produit, ni téléphone enregistré).
    /// </summary>
    public async Task<string> GenerateInternalBarcodeAsync()
    {
        Session.Require(Permission.Products);
        await using var db = await DbAsync();
        // The counter row is created on first use with value 0, so the first code is built from 1.
        var counter = await db.Counters.FindAsync("EAN-INTERNE")
                      ?? db.Counters.Add(new Counter { Name = "EAN-INTERNE", Value = 0 }).Entity;

        string code;
        bool taken;
        do
        {
            // The counter advances before each attempt, so the stored value is always the last
            // number tried.
            counter.Value++;
            code = Barcodes.InternalEan13(counter.Value);
            // A candidate is rejected if it is used as a product barcode, an IMEI or a phone
            // internal code. The same three checks guard codes in CheckBarcodesAsync.
            taken = await db.ProductBarcodes.AnyAsync(b => b.Code == code)
                    || await db.PhoneUnits.AnyAsync(u => u.Imei1 == code || u.Imei2 == code
                                                      || u.InternalCode == code);
        }
        while (taken);
        // Saving only persists the counter. The returned code is not attached to any product until
        // a later save uses it.
        await db.SaveChangesAsync();
        return code;
    }

    private static async Task CheckDuplicateNameAsync(ClickDbContext db, string name, int? productId)
    {
        // The name is trimmed the same way as in Apply, so "  Coque " collides with an existing
        // "Coque".
        name = name.Trim();
        if (await db.Products.AnyAsync(p => p.Name == name && p.Id != (productId ?? 0)))
            throw new BusinessException($"Un produit « {name} » existe déjà.");
    }
}
