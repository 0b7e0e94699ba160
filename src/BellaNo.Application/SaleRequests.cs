namespace BellaNo.Application;

using BellaNo.Domain;

/// <summary>
/// Línea de una venta que aún no está en base de datos: el shape que el POS arma
/// y <see cref="SaleService.CompleteAsync"/> consume (ProductId/Quantity/Discount/Barcode/PhoneUnitId).
/// </summary>
public sealed record SaleRequestLine(
    int ProductId,
    decimal Quantity,
    decimal Discount,
    string? Barcode = null,
    int? PhoneUnitId = null);

/// <summary>
/// Petición de venta completa para <see cref="SaleService.CompleteAsync"/>. El <see cref="SaleGuid"/>
/// es la idempotency key generada por el caller (UI).
/// </summary>
/// <param name="SaleGuid">Idempotency key — único por venta.</param>
/// <param name="Lines">Líneas del ticket.</param>
/// <param name="PaymentMethodId">Método de pago elegido por el cajero.</param>
/// <param name="AmountReceived">Monto entregado por el cliente.</param>
/// <param name="CustomerId">Cliente de la venta — nullable para ventas anónimas.</param>
/// <param name="HeldSaleId">Venta retenida de origen (si aplica).</param>
public sealed record SaleRequest(
    Guid SaleGuid,
    IReadOnlyList<SaleRequestLine> Lines,
    int PaymentMethodId,
    decimal AmountReceived,
    int? CustomerId = null,
    int? HeldSaleId = null);
