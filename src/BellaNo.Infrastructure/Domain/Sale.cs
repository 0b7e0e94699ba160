namespace BellaNo.Domain;

public class PaymentMethod
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public PaymentKind Kind { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Defaults to true, so a method created in code is active unless it is set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class Sale
{
    public int Id { get; set; }
    /// <summary>Clé d'idempotence de l'encaissement.</summary>
    public Guid Guid { get; set; }
    /// <summary>Attribué à la validation ; nul tant que le ticket est en attente.</summary>
    public string? Number { get; set; }
    public SaleStatus Status { get; set; }
    public string? HeldLabel { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? CashSessionId { get; set; }
    /// <summary>
    /// A sale holds a single payment method. A repair instead keeps a list of payments, each with
    /// its own method.
    /// </summary>
    public int? PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal Total { get; set; }
    public decimal TotalCost { get; set; }
    public decimal AmountReceived { get; set; }
    public decimal ChangeGiven { get; set; }
    public int PrintCount { get; set; }
    public DateTime? CancelledAt { get; set; }
    public int? CancelledById { get; set; }
    public User? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
}

public class SaleLine
{
    public int Id { get; set; }
    public int SaleId { get; set; }
    /// <summary>
    /// null! only silences nullable analysis. The property holds null until it is set or loaded.
    /// </summary>
    public Sale Sale { get; set; } = null!;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>
    /// Points at one tracked phone unit. PhoneUnits also carry a SaleLineId back to the line.
    /// </summary>
    public int? PhoneUnitId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    /// <summary>Coût unitaire figé au moment de la vente.</summary>
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public decimal ReturnedQuantity { get; set; }
}

public class SaleReturn
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public ReturnType Type { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>Mode du remboursement : seules les espèces sortent du tiroir.</summary>
    public PaymentKind RefundKind { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public int? CashSessionId { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal CostAmount { get; set; }
    public List<SaleReturnLine> Lines { get; set; } = [];
}

public class SaleReturnLine
{
    public int Id { get; set; }
    public int SaleReturnId { get; set; }
    /// <summary>
    /// Links the returned quantity to the exact line sold, so returns are counted per sale line
    /// rather than per product.
    /// </summary>
    public int SaleLineId { get; set; }
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public bool Restock { get; set; }
}

public class CashSession
{
    public int Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public int OpenedById { get; set; }
    public User? OpenedBy { get; set; }
    public DateTime? ClosedAt { get; set; }
    public int? ClosedById { get; set; }
    public User? ClosedBy { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal OtherSales { get; set; }
    public decimal Refunds { get; set; }
    public decimal Expenses { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal? CountedCash { get; set; }
    public decimal? Difference { get; set; }
    public string? Notes { get; set; }
    public List<CashExpense> ExpensesList { get; set; } = [];

    /// <summary>
    /// The session counts as open exactly while ClosedAt is null. Setting ClosedAt is what closes
    /// it.
    /// </summary>
    public bool IsOpen => ClosedAt == null;
}

public class CashExpense
{
    public int Id { get; set; }
    public int CashSessionId { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public int UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
