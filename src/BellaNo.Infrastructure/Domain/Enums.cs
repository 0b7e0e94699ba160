namespace BellaNo.Domain;

/// <summary>Nature d'une fiche article ; un import crée des accessoires.</summary>
public enum ProductKind { Accessory, Part, Phone, Service }

/// <summary>Ticket en attente, vente validée ou vente annulée.</summary>
public enum SaleStatus { Hold, Completed, Cancelled }

/// <summary>État d'un appareil suivi par IMEI.</summary>
public enum PhoneStatus { InStock, Reserved, Sold }

public enum PhoneCondition { New, Used }

/// <summary>Famille d'un mode de paiement : seules les espèces passent par le tiroir.</summary>
public enum PaymentKind { Cash, Card, Other }

public enum StockMovementType
{
    InitialStock, In, Out, Adjustment, Inventory, Purchase, Sale, SaleReversal, Refund, RepairUse, ReturnToStock,
}

public enum RepairStatus { Received, InProgress, WaitingPart, Ready, Delivered, Cancelled }

public enum ReturnType { Refund, Exchange }

public enum StockState { Ok, Low, Out }

/// <summary>Droits d'un utilisateur ou d'un rôle.</summary>
[Flags]
public enum Permission
{
    None = 0,
    Sales = 1 << 0,
    PriceChange = 1 << 1,
    ReturnRefund = 1 << 2,
    Cash = 1 << 3,
    Clients = 1 << 4,
    Products = 1 << 5,
    Stock = 1 << 6,
    Reports = 1 << 7,
    Export = 1 << 8,
    Purchases = 1 << 9,
    CostPrices = 1 << 10,
    Repairs = 1 << 11,
    Settings = 1 << 12,
    All = (1 << 13) - 1,
}
