namespace BellaNo.Domain;

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ProductKind Kind { get; set; }
    public string? Color { get; set; }
    public string? CompatibleModels { get; set; }
    public string? Quality { get; set; }
    public string? Reference { get; set; }
    public string? Brand { get; set; }
    public string? Description { get; set; }
    public string? PhotoPath { get; set; }
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public int? SubCategoryId { get; set; }
    public Category? SubCategory { get; set; }
    public int? UnitId { get; set; }
    public Unit? Unit { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public decimal MinStock { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>Stock disponible ; ne change que par ApplyStock (ou la remise à zéro).</summary>
    public decimal Quantity { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<ProductBarcode> Barcodes { get; set; } = [];

    public StockState State => Quantity <= 0 ? StockState.Out : Quantity <= MinStock ? StockState.Low : StockState.Ok;
    public decimal StockValue => Quantity * PurchasePrice;
}

/// <summary>Code-barres d'un article ; un conditionnement compte PackQuantity unités par scan.</summary>
public class ProductBarcode
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string Code { get; set; } = "";
    public decimal PackQuantity { get; set; } = 1;
}

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int? ParentId { get; set; }
    public string Icon { get; set; } = "";
    public string Color { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public class Unit
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
    public bool AllowsDecimal { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
}

public class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public StockMovementType Type { get; set; }
    /// <summary>Variation signée du stock.</summary>
    public decimal Quantity { get; set; }
    public decimal? UnitCost { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Reason { get; set; }
    public int? SaleId { get; set; }
    public int? ReturnId { get; set; }
    public int? PurchaseId { get; set; }
}
