namespace BellaNo.Domain;

public class Purchase
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? Notes { get; set; }
    public DateTime Date { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Total { get; set; }
    public List<PurchaseLine> Lines { get; set; } = [];
}

public class PurchaseLine
{
    public int Id { get; set; }
    public int PurchaseId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>Appareil physique suivi par IMEI.</summary>
public class PhoneUnit
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string Imei1 { get; set; } = "";
    public string? Imei2 { get; set; }
    public string? SerialNumber { get; set; }
    public string InternalCode { get; set; } = "";
    public PhoneStatus Status { get; set; }
    public PhoneCondition Condition { get; set; }
    public string? CosmeticState { get; set; }
    public string? FunctionalState { get; set; }
    public int? BatteryHealth { get; set; }
    public string? IncludedAccessories { get; set; }
    public string? Notes { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int? PurchaseId { get; set; }
    public DateTime PurchaseDate { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public int? SaleLineId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
