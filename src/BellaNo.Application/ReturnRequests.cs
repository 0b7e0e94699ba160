namespace BellaNo.Application;

using BellaNo.Domain;

/// <summary>
/// Línea de un retorno: <see cref="SaleLineId"/> apunta a la línea de venta original;
/// <see cref="Quantity"/> es la porción que se devuelve;
/// <see cref="Restock"/> indica si la cantidad devuelta vuelve al inventario.
/// </summary>
/// <param name="SaleLineId">Id de la línea de venta original.</param>
/// <param name="Quantity">Cantidad a devolver.</param>
/// <param name="Restock">Si la cantidad devuelta suma al stock local.</param>
public sealed record ReturnRequestLine(int SaleLineId, decimal Quantity, bool Restock);

/// <summary>
/// Solicitud de devolución.
/// </summary>
/// <param name="SaleId">Id de la venta original.</param>
/// <param name="Lines">Líneas a devolver.</param>
/// <param name="Type">Tipo de retorno.</param>
/// <param name="Reason">Motivo del retorno.</param>
/// <param name="RefundKind">Forma del refund.</param>
public sealed record ReturnRequest(
    int SaleId,
    IReadOnlyList<ReturnRequestLine> Lines,
    ReturnType Type,
    string Reason,
    PaymentKind RefundKind = PaymentKind.Cash);
