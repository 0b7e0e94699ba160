namespace BellaNo.Domain;

public class Repair
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public RepairStatus Status { get; set; }
    public DateTime ReceivedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    /// <summary>
    /// Stored on the repair itself, because CustomerId may be null and there is then no linked
    /// customer to read a name or phone from.
    /// </summary>
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Issue { get; set; } = "";
    public string? Imei { get; set; }
    public string? SerialNumber { get; set; }
    public string? PhysicalState { get; set; }
    public string? DepositedAccessories { get; set; }
    public string? Notes { get; set; }
    public decimal LaborCost { get; set; }
    public decimal PartsTotal { get; set; }
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public List<RepairPart> Parts { get; set; } = [];
    public List<RepairPayment> Payments { get; set; } = [];

    /// <summary>
    /// Positive while money is owed and negative if more was paid than the total. Total 120 and
    /// AmountPaid 150 give -30.
    /// </summary>
    public decimal Balance => Total - AmountPaid;
    /// <summary>
    /// Only Delivered and Cancelled count as closed. Every other status leaves the repair open.
    /// </summary>
    public bool IsClosed => Status is RepairStatus.Delivered or RepairStatus.Cancelled;
}

public class RepairPart
{
    public int Id { get; set; }
    public int RepairId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RepairPayment
{
    public int Id { get; set; }
    public int RepairId { get; set; }
    public decimal Amount { get; set; }
    public int PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    public int? CashSessionId { get; set; }
    public int UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
