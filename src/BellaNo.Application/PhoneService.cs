/*
 * Keeps track of individual phone devices identified by IMEI. It covers searching, resolving
 * scanned codes, entering devices into stock, editing them, reserving them and rebuilding their
 * history. Every write path passes through the same checks: Imeis normalises both IMEIs with a
 * Luhn check, Validate checks prices and battery, and CheckUniqueAsync rejects duplicates before
 * ApplyDetails copies the input. AddInternalAsync works inside the caller's context, so the caller
 * decides when to save and commit. HistoryAsync finds audit entries by a Details prefix, which
 * matches the audit messages written here because each one starts with the unit's InternalCode.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

public sealed class PhoneService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : ServiceBase(f, s, c)
{
    /// <summary>
    /// Normalise un IMEI saisi : espaces et tirets retirés, 15 chiffres exigés, puis validation de la
    /// clé de contrôle Luhn (ce qui rejette les fautes de frappe).
    /// </summary>
    public static string NormalizeImei(string? value, string field = "IMEI")
    {
        // Null becomes an empty string, which then fails the length check. Spaces and hyphens are
        // dropped, so grouped input such as "12-34 56" reads as "123456".
        var imei = new string((value ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray());

        // IsAsciiDigit only accepts '0' to '9'. LuhnValid relies on this because it gets each
        // digit's value by subtracting '0'.
        if (imei.Length != 15 || !imei.All(char.IsAsciiDigit))
            throw new BusinessException(field + " invalide : 15 chiffres attendus.");

        if (!LuhnValid(imei))
            throw new BusinessException(field + " invalide : clé de contrôle incorrecte. Vérifiez la saisie.");

        return imei;
    }

    public static bool LuhnValid(string digits)
    {
        var sum = 0;

        // Index i counts from the rightmost digit, so i = 0 is the check digit and is never
        // doubled. Worked example with "79927398713": the doubled digits 1, 8, 3, 2, 9 give 2, 7,
        // 6, 4, 9, the others add 3+7+9+7+9+7, and the total is 70, so the string is valid.
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] - '0';
            // Subtracting 9 from a doubled digit above 9 gives the sum of its two digits, for
            // example 8×2 = 16 becomes 7.
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }

        return sum % 10 == 0;
    }

    public async Task<List<PhoneUnit>> SearchAsync(string? text = null, PhoneStatus? status = null, int? productId = null)
    {
        Session.Require(Permission.Stock);
        using var db = await DbAsync();

        // Each filter that is supplied narrows the query with AND. Rows are read without tracking,
        // so edits made to the results are never saved.
        IQueryable<PhoneUnit> query = db.PhoneUnits.AsNoTracking().Include(u => u.Product).Include(u => u.Supplier);

        if (status is not null)
            query = query.Where(u => u.Status == status);

        if (productId is not null)
            query = query.Where(u => u.ProductId == productId);

        if (!string.IsNullOrWhiteSpace(text))
        {
            // The trimmed text is wrapped in % so it matches anywhere inside any of the six
            // columns.
            var like = "%" + text.Trim() + "%";
            query = query.Where(u => EF.Functions.Like(u.Imei1, like) || EF.Functions.Like(u.Imei2, like)
                                  || EF.Functions.Like(u.SerialNumber, like) || EF.Functions.Like(u.InternalCode, like)
                                  || EF.Functions.Like(u.Product.Name, like) || EF.Functions.Like(u.Product.Brand, like));
        }

        // Only the 1000 rows with the highest Id are returned.
        return await query.OrderByDescending(u => u.Id).Take(1000).ToListAsync();
    }

    public async Task<PhoneUnit?> GetAsync(int id)
    {
        using var db = await DbAsync();
        return await db.PhoneUnits.AsNoTracking().Include(u => u.Product).Include(u => u.Supplier)
            .FirstOrDefaultAsync(u => u.Id == id);
    }

    /// <summary>Résolution d'un IMEI ou code interne lu par douchette (entrée directe en stock, retour client...).</summary>
    public async Task<PhoneUnit?> FindByCodeAsync(string code)
    {
        code = code.Trim();
        // A blank scan returns null before any database context is opened.
        if (code.Length == 0)
            return null;

        using var db = await DbAsync();
        // The code must match one of the four identifiers exactly, and the first matching row is
        // returned.
        return await db.PhoneUnits.AsNoTracking().Include(u => u.Product).ThenInclude(p => p.Category)
            .FirstOrDefaultAsync(u => u.Imei1 == code || u.Imei2 == code || u.InternalCode == code || u.SerialNumber == code);
    }

    public async Task<PhoneUnit> AddAsync(PhoneUnitInput input)
    {
        var user = Session.Require(Permission.Products);

        using var db = await DbAsync();
        // The internal number from NextNumberAsync, the unit and its stock movement are committed
        // together. If anything throws before CommitAsync, disposing the transaction rolls it
        // back.
        await using var tx = await db.Database.BeginTransactionAsync();

        var unit = await AddInternalAsync(db, user, input, null, Now);

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return unit;
    }

    /// <summary>Saisie d'un appareil physique — partagée entre l'entrée directe en stock (<see cref="AddAsync"/>)
    /// et l'achat avec saisie IMEI (<see cref="PurchaseService"/>). <paramref name="purchaseId"/> renseigné = entrée liée à un achat — le mouvement de stock prend le sens « Achat » au lieu de « Entrée ».</summary>
    internal static async Task<PhoneUnit> AddInternalAsync(ClickDbContext db, User user, PhoneUnitInput input,
        int? purchaseId, DateTime now)
    {
        // The product is loaded with tracking because ApplyStock then changes its stock in the
        // same context.
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == input.ProductId)
                      ?? throw new BusinessException("Modèle de téléphone introuvable.");

        if (product.Kind != ProductKind.Phone)
            throw new BusinessException("« " + product.Name + " » n'est pas une fiche téléphone.");

        Validate(input);
        var (imei1, imei2) = Imeis(input);
        await CheckUniqueAsync(db, imei1, imei2, input.SerialNumber);

        // CheckUniqueAsync only sees saved rows. This check catches the same IMEI entered twice
        // among units added to this context but not yet saved, as when one purchase enters several
        // devices. It runs before the new unit is added, so the unit cannot match itself.
        if (db.ChangeTracker.Entries<PhoneUnit>().Any(e => e.Entity.Imei1 == imei1 || e.Entity.Imei2 == imei1
            || (imei2 is not null && (e.Entity.Imei1 == imei2 || e.Entity.Imei2 == imei2))))
            throw new BusinessException("L'IMEI " + imei1 + " est saisi deux fois.");

        var unit = new PhoneUnit
        {
            ProductId = product.Id,
            Imei1 = imei1,
            Imei2 = imei2,
            InternalCode = await db.NextNumberAsync("TEL", now),
            Status = PhoneStatus.InStock,
            PurchaseId = purchaseId,
            CreatedAt = now,
            UpdatedAt = now
        };

        // Passing now makes the purchase date default to the entry day when the input leaves it
        // empty.
        ApplyDetails(unit, input, now);
        unit.PurchasePrice = input.PurchasePrice;
        unit.SalePrice = input.SalePrice;

        db.PhoneUnits.Add(unit);

        // Each device adds exactly one unit to the product's stock. The movement type is Purchase
        // when linked to a purchase, and In otherwise.
        db.ApplyStock(product, 1, purchaseId is null ? StockMovementType.In : StockMovementType.Purchase,
            user.Id, now, "Téléphone " + unit.InternalCode, input.PurchasePrice,
            purchaseId: purchaseId);

        db.Audit(user.Id, "Entrée téléphone", unit.InternalCode + " — " + product.Name, now);
        return unit;
    }

    public async Task<PhoneUnit> UpdateAsync(int id, PhoneUnitInput input)
    {
        var user = Session.Require(Permission.Products);

        Validate(input);

        using var db = await DbAsync();
        // The unit is loaded with tracking, so the single SaveChangesAsync at the end writes every
        // change made below.
        var unit = await db.PhoneUnits.FirstOrDefaultAsync(u => u.Id == id) ?? throw new BusinessException("Téléphone introuvable.");

        // Prices are compared with the stored values, so a non-owner can still save when the
        // prices are unchanged.
        if ((unit.PurchasePrice != input.PurchasePrice || unit.SalePrice != input.SalePrice) && !user.IsOwner)
            throw new PermissionDeniedException("Seul le propriétaire peut modifier les prix.");

        // The stock movement made at entry was booked on the original product, and this method
        // moves no stock.
        if (input.ProductId != unit.ProductId)
            throw new BusinessException("Le modèle d'un appareil enregistré ne peut pas être changé.");

        var (imei1, imei2) = Imeis(input);

        if (unit.Status == PhoneStatus.Sold && (imei1 != unit.Imei1 || imei2 != unit.Imei2))
            throw new BusinessException("Les IMEI d'un appareil vendu ne peuvent plus être modifiés.");

        // Passing id leaves the unit itself out of the duplicate check, so keeping its own IMEIs
        // or serial does not fail.
        await CheckUniqueAsync(db, imei1, imei2, input.SerialNumber, id);

        // This must run before the assignments below, because the message quotes the old prices.
        if (unit.PurchasePrice != input.PurchasePrice || unit.SalePrice != input.SalePrice)
            db.Audit(user.Id, "Changement de prix", $"{unit.InternalCode} : achat {unit.PurchasePrice}→{input.PurchasePrice}, vente {unit.SalePrice}→{input.SalePrice}", Now);

        unit.Imei1 = imei1;
        unit.Imei2 = imei2;
        // Using the stored PurchaseDate as the default keeps it when the input leaves the date
        // empty.
        ApplyDetails(unit, input, unit.PurchaseDate);
        unit.PurchasePrice = input.PurchasePrice;
        unit.SalePrice = input.SalePrice;
        unit.UpdatedAt = Now;

        db.Audit(user.Id, "Modification téléphone", unit.InternalCode, Now);

        await db.SaveChangesAsync();
        return unit;
    }

    public async Task SetReservedAsync(int id, bool reserved)
    {
        var user = Session.Require(Permission.Products);
        using var db = await DbAsync();

        var unit = await db.PhoneUnits.FirstOrDefaultAsync(u => u.Id == id) ?? throw new BusinessException("Téléphone introuvable.");

        if (unit.Status == PhoneStatus.Sold)
            throw new BusinessException("Cet appareil est déjà vendu.");

        // Releasing a reservation sets InStock whatever the previous status was. Stock quantities
        // are not touched.
        unit.Status = reserved ? PhoneStatus.Reserved : PhoneStatus.InStock;
        unit.UpdatedAt = Now;

        db.Audit(user.Id, reserved ? "Téléphone réservé" : "Réservation levée", unit.InternalCode, Now);
        await db.SaveChangesAsync();
    }

    /// <summary>Cycle de vie de l'appareil — entrée en stock, ventes, retours et corrections, du plus ancien au plus récent.</summary>
    public async Task<List<PhoneEvent>> HistoryAsync(int id)
    {
        Session.Require(Permission.Stock);
        using var db = await DbAsync();

        var unit = await db.PhoneUnits.AsNoTracking().Include(u => u.Supplier).FirstOrDefaultAsync(u => u.Id == id)
                   ?? throw new BusinessException("Téléphone introuvable.");

        // The first event always uses CreatedAt and names the supplier when one is set.
        var events = new List<PhoneEvent>
        {
            new(unit.CreatedAt, "Entrée en stock" + (unit.Supplier is null ? "" : " — fournisseur " + unit.Supplier.Name))
        };

        var lines = await db.SaleLines.AsNoTracking().Include(l => l.Sale).ThenInclude(s => s.Customer)
            .Where(l => l.PhoneUnitId == id && l.Sale.Status != SaleStatus.Cancelled).ToListAsync();

        foreach (var line in lines)
        {
            var customer = line.Sale.Customer is null ? "" : " à " + line.Sale.Customer.Name;
            events.Add(new PhoneEvent(line.Sale.CompletedAt ?? line.Sale.CreatedAt,
                $"Vendu{customer} — ticket {line.Sale.Number} — {Money.Format(line.LineTotal, "DA")}"));
        }

        // Returns are found through the kept sale lines only, so returns on cancelled sales never
        // appear.
        var lineIds = lines.Select(l => l.Id).ToList();

        var returns = await (from r in db.SaleReturnLines.AsNoTracking()
                             join h in db.SaleReturns on r.SaleReturnId equals h.Id
                             where lineIds.Contains(r.SaleLineId)
                             select new { h.Number, h.CreatedAt, h.Reason, r.Restock }).ToListAsync();

        foreach (var r in returns)
            events.Add(new PhoneEvent(r.CreatedAt,
                $"Retour / annulation {r.Number} — {r.Reason}{(r.Restock ? " (remis en stock)" : " (non remis en stock)")}"));

        var audit = await db.AuditEntries.AsNoTracking()
            .Where(a => a.Details != null && a.Details.StartsWith(unit.InternalCode) && a.Action != "Entrée téléphone")
            .ToListAsync();

        events.AddRange(audit.Select(a => new PhoneEvent(a.CreatedAt, a.Action)));

        // OrderBy is stable, so events with the same date keep the order in which they were added.
        return events.OrderBy(e => e.Date).ToList();
    }

    private static (string Imei1, string? Imei2) Imeis(PhoneUnitInput input)
    {
        var imei1 = NormalizeImei(input.Imei1, "IMEI 1");
        // IMEI 2 is optional: a blank value is stored as null and skips validation.
        var imei2 = string.IsNullOrWhiteSpace(input.Imei2) ? null : NormalizeImei(input.Imei2, "IMEI 2");

        // The two values are compared after normalisation, so the same number typed with different
        // spacing is still rejected.
        if (imei2 == imei1)
            throw new BusinessException("IMEI 1 et IMEI 2 doivent être différents.");

        return (imei1, imei2);
    }

    private static void Validate(PhoneUnitInput input)
    {
        NonNegative(input.PurchasePrice, "Prix d'achat");
        NonNegative(input.SalePrice, "Prix de vente");

        // A null BatteryHealth matches neither bound and is accepted.
        if (input.BatteryHealth is < 0 or > 100)
            throw new BusinessException("La santé de la batterie doit être comprise entre 0 et 100 %.");
    }

    private static void ApplyDetails(PhoneUnit u, PhoneUnitInput i, DateTime defaultDate)
    {
        // Optional text fields are trimmed, and blank ones are stored as null.
        u.SerialNumber = Trim(i.SerialNumber);
        u.Condition = i.Condition;
        u.CosmeticState = Trim(i.CosmeticState);
        u.FunctionalState = Trim(i.FunctionalState);
        u.BatteryHealth = i.BatteryHealth;
        u.IncludedAccessories = Trim(i.IncludedAccessories);
        u.Notes = Trim(i.Notes);
        u.SupplierId = i.SupplierId;
        // Only the date part is kept, so the time of day is dropped.
        u.PurchaseDate = (i.PurchaseDate ?? defaultDate).Date;
    }

    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static async Task CheckUniqueAsync(ClickDbContext db, string imei1, string? imei2, string? serial, int? unitId = null)
    {
        // Without unitId, 0 is the id left out of the search.
        var self = unitId ?? 0;

        // OfType drops a null IMEI 2, so one or two values are checked.
        foreach (var imei in new[] { imei1, imei2 }.OfType<string>())
        {
            // Each IMEI is checked against both IMEI columns of every other unit, which catches
            // numbers swapped between slots.
            var duplicate = await db.PhoneUnits.Where(u => u.Id != self && (u.Imei1 == imei || u.Imei2 == imei))
                .Select(u => u.InternalCode).FirstOrDefaultAsync();

            if (duplicate is not null)
                throw new BusinessException($"L'IMEI {imei} est déjà enregistré (appareil {duplicate}).");

            // An IMEI that is already a product barcode is refused, so a scanned code cannot point
            // to both a device and a product.
            var barcodeOwner = await db.ProductBarcodes.Where(b => b.Code == imei).Select(b => b.Product.Name).FirstOrDefaultAsync();

            if (barcodeOwner is not null)
                throw new BusinessException($"L'IMEI {imei} est déjà utilisé comme code-barres de « {barcodeOwner} ».");
        }

        // The serial is trimmed the same way ApplyDetails stores it, so the comparison uses the
        // stored form.
        var s = Trim(serial);

        if (s is not null && await db.PhoneUnits.AnyAsync(u => u.Id != self && u.SerialNumber == s))
            throw new BusinessException("Le numéro de série " + s + " est déjà enregistré.");
    }
}
