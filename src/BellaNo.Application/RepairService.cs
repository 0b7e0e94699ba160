/*
 * Manages a device repair record from drop-off to delivery or cancellation: creation with customer
 * lookup by phone, edits, manual status changes, parts taken from stock, labor, payments and
 * closing. Each method that changes an existing repair checks the Repairs permission and loads the
 * record through LoadOpenAsync, which rejects closed records. It then writes an audit entry before
 * a single SaveChangesAsync. Parts and labor changes go through Recompute to keep PartsTotal and
 * Total consistent, and they are refused once any payment exists. Payment is accepted only in
 * Ready status, and delivery then needs no positive balance. Creation, part changes and
 * cancellation run in a transaction, so the number or stock movements and the record commit
 * together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>
/// Réparations : dépôt, diagnostic, pièces (stock), main-d'œuvre, paiements,
/// livraison/annulation.
/// </summary>
public sealed class RepairService : ServiceBase
{
	public RepairService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c)
		: base(f, s, c) { }

	/// <summary>
	/// Filters combine with AND. For example, openOnly together with status Delivered returns
	/// nothing. Text such as " 0550 " is trimmed to "%0550%" and matched against any of six
	/// columns.
	/// </summary>
	public async Task<List<Repair>> SearchAsync(string? text = null, RepairStatus? status = null, bool openOnly = false)
	{
		Session.Require(Permission.Repairs);
		await using ClickDbContext db = await DbAsync();
		IQueryable<Repair> q = db.Repairs.AsNoTracking();
		if (status != null) q = q.Where(r => r.Status == status);
		if (openOnly) q = q.Where(r => r.Status != RepairStatus.Delivered && r.Status != RepairStatus.Cancelled);
		if (!string.IsNullOrWhiteSpace(text))
		{
			string like = "%" + text.Trim() + "%";
			q = q.Where(r => EF.Functions.Like(r.Number, like) || EF.Functions.Like(r.CustomerName, like)
				|| EF.Functions.Like(r.CustomerPhone, like) || EF.Functions.Like(r.Model, like)
				|| EF.Functions.Like(r.Brand, like) || EF.Functions.Like(r.Imei, like));
		}
		// Results are ordered by Id descending and capped at 1000 rows, so broad searches return
		// only the 1000 highest ids.
		return await q.OrderByDescending(r => r.Id).Take(1000).ToListAsync();
	}

	public async Task<Repair?> GetAsync(int id)
	{
		await using ClickDbContext db = await DbAsync();
		// Untracked read with parts, user and payments (with their method) for display. It returns
		// null when the id does not exist.
		return await db.Repairs.AsNoTracking().Include(r => r.Parts).Include(r => r.User)
			.Include(r => r.Payments).ThenInclude(p => p.PaymentMethod)
			.FirstOrDefaultAsync(r => r.Id == id);
	}

	/// <summary>Dossier correspondant à un numéro donné.</summary>
	public async Task<Repair?> FindByNumberAsync(string number)
	{
		// Trimmed so stray spaces from input still match. The comparison is exact equality, unlike
		// the LIKE matching in SearchAsync.
		number = number.Trim();
		await using ClickDbContext db = await DbAsync();
		return await db.Repairs.AsNoTracking().FirstOrDefaultAsync(r => r.Number == number);
	}

	/// <summary>Dépôt : crée le client si nécessaire, fiche + numéro REP.</summary>
	public async Task<Repair> CreateAsync(RepairInput input)
	{
		User user = Session.Require(Permission.Repairs);
		// Name and phone are validated before any connection is opened, so missing input fails
		// without touching the database.
		string name = Required(input.CustomerName, "Nom du client");
		string phone = Required(input.CustomerPhone, "Téléphone du client");
		await using ClickDbContext db = await DbAsync();
		await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
		// The customer is matched by phone only. An existing customer keeps their stored name even
		// if the input name differs, while the repair itself stores the typed name through Apply.
		Customer? customer = await db.Customers.FirstOrDefaultAsync(c => c.Phone == phone);
		if (customer == null)
			customer = db.Customers.Add(new Customer { Name = name, Phone = phone, CreatedAt = Now }).Entity;
		// The number is requested inside the transaction, so a failure later in this method leaves
		// neither the record nor its number committed.
		var repair = new Repair
		{
			Number = await db.NextNumberAsync("REP", Now),
			Customer = customer, Status = RepairStatus.Received,
			ReceivedAt = Now, UpdatedAt = Now, UserId = user.Id,
		};
		// Apply runs after the number is set and before the audit. It fills Brand and Model for
		// the audit message and throws on missing required fields before anything is saved.
		Apply(repair, input);
		db.Repairs.Add(repair);
		db.Audit(user.Id, "Dépôt réparation", $"{repair.Number} — {repair.Brand} {repair.Model}", Now);
		await db.SaveChangesAsync();
		await tx.CommitAsync();
		return repair;
	}

	/// <summary>Met à jour la fiche d'un dossier ouvert.</summary>
	public async Task<Repair> UpdateAsync(int id, RepairInput input)
	{
		User user = Session.Require(Permission.Repairs);
		await using ClickDbContext db = await DbAsync();
		Repair repair = await LoadOpenAsync(db, id);
		// Apply overwrites every field. Blank optional fields become null, and the linked Customer
		// entity is not changed.
		Apply(repair, input);
		repair.UpdatedAt = Now;
		db.Audit(user.Id, "Modification réparation", repair.Number, Now);
		await db.SaveChangesAsync();
		return repair;
	}

	/// <summary>Statut manuel (diagnostic, garantie...) — Livré/Annulé via leurs actions dédiées.</summary>
	public async Task SetStatusAsync(int id, RepairStatus status)
	{
		User user = Session.Require(Permission.Repairs);
		// Delivered and Cancelled carry side effects, such as the delivery date and the stock return,
		// that only DeliverAsync and CancelAsync perform.
		if (status is RepairStatus.Delivered or RepairStatus.Cancelled)
			throw new BusinessException("Utilisez « Livrer » ou « Annuler » pour ce statut.");
		await using ClickDbContext db = await DbAsync();
		Repair repair = await LoadOpenAsync(db, id);
		repair.Status = status;
		// CompletedAt tracks only the Ready status. Moving back to any other status clears it.
		repair.CompletedAt = status == RepairStatus.Ready ? Now : null;
		repair.UpdatedAt = Now;
		db.Audit(user.Id, "Statut réparation", repair.Number + " → " + RepairLabels.Status(status), Now);
		await db.SaveChangesAsync();
	}

	/// <summary>Ajoute une pièce (décrément du stock, mouvement RepairUse).</summary>
	public async Task<RepairPart> AddPartAsync(int repairId, int productId, decimal quantity)
	{
		User user = Session.Require(Permission.Repairs);
		// Checks run in order: quantity, open record, no payment, product exists, not a phone,
		// active, enough stock. The first failure throws before any change.
		if (quantity <= 0) throw new BusinessException("Quantité invalide.");
		await using ClickDbContext db = await DbAsync();
		await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		EnsureNotPaid(repair);
		Product product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId)
			?? throw new BusinessException("Pièce introuvable.");
		if (product.Kind == ProductKind.Phone)
			throw new BusinessException("Un téléphone ne peut pas être utilisé comme pièce.");
		if (!product.IsActive) throw new BusinessException("« " + product.Name + " » est désactivé.");
		// With 2 in stock, a request for 2.5 is refused. The message shows the stock with up to
		// three decimals, here "2".
		if (product.Quantity < quantity)
			throw new BusinessException($"Stock insuffisant pour « {product.Name} » ({product.Quantity:0.###} disponible).");
		// Price and cost are copied at the time of adding, so later product price changes do not
		// alter this line. For example, 3 × 1250.50 gives LineTotal 3751.50.
		var part = new RepairPart
		{
			RepairId = repair.Id, ProductId = product.Id, ProductName = product.Name,
			Quantity = quantity, UnitPrice = product.SalePrice, UnitCost = product.PurchasePrice,
			LineTotal = Money.Round(quantity * product.SalePrice), CreatedAt = Now,
		};
		// The part must be in the collection before Recompute, or PartsTotal would miss it.
		repair.Parts.Add(part);
		Recompute(repair);
		// A negative quantity takes the parts out of stock, valued at the current purchase price.
		db.ApplyStock(product, -quantity, StockMovementType.RepairUse, user.Id, Now,
			"Réparation " + repair.Number, product.PurchasePrice);
		db.Audit(user.Id, "Pièce ajoutée", $"{repair.Number} — {product.Name} ×{quantity:0.###}", Now);
		await db.SaveChangesAsync();
		await tx.CommitAsync();
		return part;
	}

	/// <summary>Retire une pièce (réapprovisionnement du stock).</summary>
	public async Task RemovePartAsync(int repairId, int partId)
	{
		User user = Session.Require(Permission.Repairs);
		await using ClickDbContext db = await DbAsync();
		await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		EnsureNotPaid(repair);
		// The part is searched only within this repair's loaded parts, so an id belonging to
		// another repair is reported as not found.
		RepairPart part = repair.Parts.FirstOrDefault(p => p.Id == partId)
			?? throw new BusinessException("Pièce introuvable sur ce dossier.");
		// FirstAsync throws if the product row no longer exists, and the transaction is then left
		// uncommitted.
		Product product = await db.Products.FirstAsync(p => p.Id == part.ProductId);
		repair.Parts.Remove(part);
		Recompute(repair);
		// The stock comes back at the cost recorded on the part, not the product's current
		// purchase price, so the return matches what was taken out.
		db.ApplyStock(product, part.Quantity, StockMovementType.ReturnToStock, user.Id, Now,
			"Réparation " + repair.Number, part.UnitCost);
		db.Audit(user.Id, "Pièce retirée", $"{repair.Number} — {part.ProductName} ×{part.Quantity:0.###}", Now);
		await db.SaveChangesAsync();
		await tx.CommitAsync();
	}

	public async Task SetLaborAsync(int repairId, decimal amount)
	{
		User user = Session.Require(Permission.Repairs);
		NonNegative(amount, "Main-d'œuvre");
		await using ClickDbContext db = await DbAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		EnsureNotPaid(repair);
		// The amount replaces the previous labor cost rather than adding to it. Zero is allowed.
		// For example, labor 1500 plus parts 3751.50 gives Total 5251.50.
		repair.LaborCost = Money.Round(amount);
		Recompute(repair);
		db.Audit(user.Id, "Main-d'œuvre réparation", $"{repair.Number} — {repair.LaborCost:N2} DA", Now);
		await db.SaveChangesAsync();
	}

	/// <summary>Encaissement partiel ou total. Paiement espèces → caisse ouverte requise.</summary>
	public async Task<RepairPayment> AddPaymentAsync(int repairId, decimal amount, int paymentMethodId)
	{
		User user = Session.Require(Permission.Repairs);
		if (amount <= 0) throw new BusinessException("Montant invalide.");
		await using ClickDbContext db = await DbAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		// Payment is only taken on Ready repairs. This keeps the amount fixed before money comes
		// in.
		if (repair.Status != RepairStatus.Ready)
			throw new BusinessException("Le paiement se fait une fois la réparation terminée.");
		// A Ready repair with no labor and no parts has Total 0 and cannot be paid.
		if (repair.Total <= 0)
			throw new BusinessException("Indiquez d'abord le montant de la réparation (main-d'œuvre et pièces).");
		// The check uses the amount before rounding. The stored payment is the rounded value.
		if (amount > repair.Balance)
			throw new BusinessException("Le montant dépasse le reste à payer (" + Money.Format(repair.Balance, "DA") + ").");
		PaymentMethod method = await db.PaymentMethods.FirstOrDefaultAsync(m => m.Id == paymentMethodId && m.IsActive)
			?? throw new BusinessException("Mode de paiement invalide.");
		// Any open cash session is linked when one exists. Non-cash payments are still accepted
		// without one and keep a null CashSessionId.
		CashSession? session = await db.CashSessions.FirstOrDefaultAsync(x => x.ClosedAt == null);
		if (session == null && method.Kind == PaymentKind.Cash)
			throw new BusinessException("La caisse n'est pas ouverte. Ouvrez la caisse avant d'encaisser.");
		var payment = new RepairPayment
		{
			RepairId = repair.Id, Amount = Money.Round(amount), PaymentMethodId = method.Id,
			CashSessionId = session?.Id, UserId = user.Id, CreatedAt = Now,
		};
		repair.Payments.Add(payment);
		// AmountPaid is kept in step with the payments added here. EnsureNotPaid and CancelAsync
		// rely on it to freeze or block changes.
		repair.AmountPaid += payment.Amount;
		repair.UpdatedAt = Now;
		db.Audit(user.Id, "Paiement réparation", $"{repair.Number} — {payment.Amount:N2} DA ({method.Name})", Now);
		await db.SaveChangesAsync();
		return payment;
	}

	/// <summary>Livraison : exige un dossier Terminé entièrement payé.</summary>
	public async Task DeliverAsync(int repairId)
	{
		User user = Session.Require(Permission.Repairs);
		await using ClickDbContext db = await DbAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		if (repair.Status != RepairStatus.Ready)
			throw new BusinessException("Seule une réparation « Terminé » peut être livrée.");
		// Delivery is allowed once the balance is zero or below.
		if (repair.Balance > 0)
			throw new BusinessException("Reste à payer : " + Money.Format(repair.Balance, "DA") + ". Encaissez avant de livrer.");
		repair.Status = RepairStatus.Delivered;
		repair.DeliveredAt = Now;
		repair.UpdatedAt = Now;
		db.Audit(user.Id, "Livraison réparation", repair.Number, Now);
		await db.SaveChangesAsync();
	}

	/// <summary>Annule un dossier ouvert : pièces restituées au stock, motif obligatoire.</summary>
	public async Task CancelAsync(int repairId, string reason)
	{
		User user = Session.Require(Permission.Repairs);
		string why = Required(reason, "Motif d'annulation");
		await using ClickDbContext db = await DbAsync();
		await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
		Repair repair = await LoadOpenAsync(db, repairId);
		if (repair.AmountPaid > 0)
			throw new BusinessException("Des paiements ont été encaissés : annulation impossible.");
		// Products are loaded in one query by distinct id. Two parts of the same product share the
		// same dictionary entry, and each part is returned separately.
		List<int> ids = repair.Parts.Select(p => p.ProductId).Distinct().ToList();
		Dictionary<int, Product> products = await db.Products.Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
		// Each part goes back to stock at its recorded cost. The part lines stay on the cancelled
		// record.
		foreach (RepairPart part in repair.Parts)
			db.ApplyStock(products[part.ProductId], part.Quantity, StockMovementType.ReturnToStock,
				user.Id, Now, "Annulation réparation " + repair.Number, part.UnitCost);
		repair.Status = RepairStatus.Cancelled;
		repair.CancelledAt = Now;
		repair.CancelReason = why;
		repair.UpdatedAt = Now;
		db.Audit(user.Id, "Annulation réparation", repair.Number + " — " + why, Now);
		await db.SaveChangesAsync();
		await tx.CommitAsync();
	}

	/// <summary>Compteurs du tableau de bord (observation, aucun droit particulier requis au-delà de Repairs).</summary>
	public async Task<(int Open, int Done, int DeliveredToday)> DashboardAsync()
	{
		Session.Require(Permission.Repairs);
		await using ClickDbContext db = await DbAsync();
		// Now.Date is midnight of the current day, so DeliveredToday counts deliveries from
		// midnight onward.
		DateTime today = Now.Date;
		// Open covers only these three statuses. Ready is counted separately, and any other
		// status falls into neither count.
		int open = await db.Repairs.CountAsync(r => r.Status == RepairStatus.Received || r.Status == RepairStatus.InProgress
			|| r.Status == RepairStatus.WaitingPart);
		int done = await db.Repairs.CountAsync(r => r.Status == RepairStatus.Ready);
		int delivered = await db.Repairs.CountAsync(r => r.Status == RepairStatus.Delivered && r.DeliveredAt >= today);
		return (open, done, delivered);
	}

	/// <summary>Réparations d'un même client.</summary>
	public async Task<List<Repair>> CustomerRepairsAsync(int customerId)
	{
		// This list needs the Clients permission rather than Repairs.
		Session.Require(Permission.Clients);
		await using ClickDbContext db = await DbAsync();
		return await db.Repairs.AsNoTracking().Where(r => r.CustomerId == customerId).OrderByDescending(r => r.Id).ToListAsync();
	}

	/// <summary>
	/// The repair is tracked, so the caller's SaveChangesAsync persists changes made to it. Parts
	/// and Payments are included because Recompute, RemovePartAsync and CancelAsync read them.
	/// </summary>
	private static async Task<Repair> LoadOpenAsync(ClickDbContext db, int id)
	{
		Repair repair = await db.Repairs.Include(r => r.Parts).Include(r => r.Payments)
			.FirstOrDefaultAsync(r => r.Id == id) ?? throw new BusinessException("Réparation introuvable.");
		if (repair.IsClosed) throw new BusinessException($"Le dossier {repair.Number} est clos ({RepairLabels.Status(repair.Status)}).");
		return repair;
	}

	/// <summary>
	/// Shared by part and labor changes. Once any money is received, the repair total can no longer
	/// move.
	/// </summary>
	private static void EnsureNotPaid(Repair repair)
	{
		if (repair.AmountPaid > 0)
			throw new BusinessException("Un paiement a déjà été encaissé : le montant ne peut plus changer.");
	}

	/// <summary>
	/// Total is labor plus the sum of line totals. Both are already rounded, so no further rounding
	/// is applied here.
	/// </summary>
	private void Recompute(Repair r)
	{
		r.PartsTotal = r.Parts.Sum(p => p.LineTotal);
		r.Total = r.LaborCost + r.PartsTotal;
		r.UpdatedAt = Now;
	}

	/// <summary>
	/// Five fields are required. A blank IMEI becomes null, and any other value is normalized by
	/// PhoneService. The remaining optional text fields become null when blank.
	/// </summary>
	private static void Apply(Repair r, RepairInput i)
	{
		r.CustomerName = Required(i.CustomerName, "Nom du client");
		r.CustomerPhone = Required(i.CustomerPhone, "Téléphone du client");
		r.Brand = Required(i.Brand, "Marque");
		r.Model = Required(i.Model, "Modèle");
		r.Issue = Required(i.Issue, "Description de la panne");
		r.Imei = string.IsNullOrWhiteSpace(i.Imei) ? null : PhoneService.NormalizeImei(i.Imei, "IMEI");
		r.SerialNumber = Trim(i.SerialNumber);
		r.PhysicalState = Trim(i.PhysicalState);
		r.DepositedAccessories = Trim(i.DepositedAccessories);
		r.Notes = Trim(i.Notes);
	}

	/// <summary>
	/// Whitespace-only or null input gives null, and any other value is returned trimmed.
	/// </summary>
	private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
