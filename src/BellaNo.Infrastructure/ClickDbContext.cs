/*
 * Entity Framework Core context for the shop's SQLite database. It exposes one set per table and,
 * in OnModelCreating, adds the unique indexes, relations, delete rules and unmapped properties
 * that the model needs. The unique indexes make the database reject duplicate product names,
 * barcodes, usernames, role names, document numbers and phone identifiers. The delete rules decide
 * what happens to dependent rows: barcodes and sale, purchase and repair lines are removed with
 * their owner. Users, products, sales and sale lines that other rows point to under Restrict
 * cannot be deleted while they are referenced.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;

namespace BellaNo.Infrastructure;

/// <summary>Base SQLite du magasin (une instance courte par opération).</summary>
public sealed class ClickDbContext(DbContextOptions<ClickDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property returns the context's set for that entity on every access.
    /// </summary>
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> SaleReturnLines => Set<SaleReturnLine>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<PhoneUnit> PhoneUnits => Set<PhoneUnit>();
    public DbSet<Repair> Repairs => Set<Repair>();
    public DbSet<RepairPart> RepairParts => Set<RepairPart>();
    public DbSet<RepairPayment> RepairPayments => Set<RepairPayment>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashExpense> CashExpenses => Set<CashExpense>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Product>(e =>
        {
            // Product names are unique across the whole catalogue, so two products cannot share a
            // name even in different categories.
            e.HasIndex(p => p.Name).IsUnique();
            e.HasOne(p => p.Category).WithMany().HasForeignKey(p => p.CategoryId);
            e.HasOne(p => p.SubCategory).WithMany().HasForeignKey(p => p.SubCategoryId);
            // Deleting a product deletes its barcodes.
            e.HasMany(p => p.Barcodes).WithOne(x => x.Product).HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
            // Neither State nor StockValue is mapped to a column.
            e.Ignore(p => p.State);
            e.Ignore(p => p.StockValue);
        });
        // A barcode can belong to only one product in the whole database.
        b.Entity<ProductBarcode>().HasIndex(x => x.Code).IsUnique();
        // A category name must be unique among the children of the same parent.
        b.Entity<Category>().HasIndex(c => new { c.ParentId, c.Name }).IsUnique();
        b.Entity<Unit>().HasIndex(u => u.Name).IsUnique();
        b.Entity<User>().HasIndex(u => u.Username).IsUnique();
        b.Entity<Role>().HasIndex(r => r.Name).IsUnique();

        b.Entity<Sale>(e =>
        {
            // Sale numbers are unique.
            e.HasIndex(s => s.Number).IsUnique();
            // Un ticket en attente garde son propre Guid : l'unicité ne vaut que hors attente.
            e.HasIndex(s => s.Guid).IsUnique().HasFilter($"\"Status\" <> {(int)SaleStatus.Hold}");
            // A user who has recorded or cancelled sales cannot be deleted.
            e.HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(s => s.CancelledBy).WithMany().HasForeignKey(s => s.CancelledById).OnDelete(DeleteBehavior.Restrict);
            // Links each sale to a cash session by key only; neither side has a navigation
            // property.
            e.HasOne<CashSession>().WithMany().HasForeignKey(s => s.CashSessionId);
            // Deleting a sale deletes its lines. That delete is still blocked if any of those
            // lines is referenced by a return line.
            e.HasMany(s => s.Lines).WithOne(l => l.Sale).HasForeignKey(l => l.SaleId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<SaleReturn>(e =>
        {
            e.HasIndex(r => r.Number).IsUnique();
            // A sale that has returns cannot be deleted, and a return cannot be deleted while it
            // still has lines.
            e.HasOne(r => r.Sale).WithMany().HasForeignKey(r => r.SaleId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<CashSession>().WithMany().HasForeignKey(r => r.CashSessionId);
            e.HasMany(r => r.Lines).WithOne().HasForeignKey(l => l.SaleReturnId).OnDelete(DeleteBehavior.Restrict);
        });
        // A sale line that has been returned cannot be deleted.
        b.Entity<SaleReturnLine>().HasOne<SaleLine>().WithMany().HasForeignKey(l => l.SaleLineId).OnDelete(DeleteBehavior.Restrict);

        b.Entity<Purchase>(e =>
        {
            e.HasIndex(p => p.Number).IsUnique();
            // Deleting a purchase deletes its lines.
            e.HasMany(p => p.Lines).WithOne().HasForeignKey(l => l.PurchaseId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<PhoneUnit>(e =>
        {
            // Each identifier is unique within its own column only, so a value in Imei1 is not
            // checked against Imei2.
            e.HasIndex(u => u.Imei1).IsUnique();
            e.HasIndex(u => u.Imei2).IsUnique();
            e.HasIndex(u => u.SerialNumber).IsUnique();
            e.HasIndex(u => u.InternalCode).IsUnique();
            // A product that still has phone units cannot be deleted.
            e.HasOne(u => u.Product).WithMany().HasForeignKey(u => u.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<SaleLine>().WithMany().HasForeignKey(u => u.SaleLineId);
            e.HasOne<Purchase>().WithMany().HasForeignKey(u => u.PurchaseId);
        });

        b.Entity<Repair>(e =>
        {
            e.HasIndex(r => r.Number).IsUnique();
            // Une pièce retirée du dossier est supprimée avec lui (orphelin).
            e.HasMany(r => r.Parts).WithOne().HasForeignKey(p => p.RepairId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a repair also deletes its payments.
            e.HasMany(r => r.Payments).WithOne().HasForeignKey(p => p.RepairId).OnDelete(DeleteBehavior.Cascade);
            // Balance and IsClosed are not stored as columns.
            e.Ignore(r => r.Balance);
            e.Ignore(r => r.IsClosed);
        });
        b.Entity<RepairPayment>().HasOne<CashSession>().WithMany().HasForeignKey(p => p.CashSessionId);

        b.Entity<CashSession>(e =>
        {
            // A user who opened or closed a cash session cannot be deleted. A session that has
            // expenses cannot be deleted either.
            e.HasOne(c => c.OpenedBy).WithMany().HasForeignKey(c => c.OpenedById).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(c => c.ClosedBy).WithMany().HasForeignKey(c => c.ClosedById).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(c => c.ExpensesList).WithOne().HasForeignKey(x => x.CashSessionId).OnDelete(DeleteBehavior.Restrict);
            e.Ignore(c => c.IsOpen);
        });

        // Les mouvements gardent leurs renvois (vente, retour, achat) sans contrainte : une
        // facture supprimée laisse son historique de stock.
        b.Entity<StockMovement>().HasOne(m => m.Product).WithMany().HasForeignKey(m => m.ProductId).OnDelete(DeleteBehavior.Restrict);
        // Counters are keyed by their name, so a counter can be looked up directly by its series
        // name. Settings are likewise keyed by their Key.
        b.Entity<Counter>().HasKey(c => c.Name);
        b.Entity<AppSetting>().HasKey(s => s.Key);
    }
}
