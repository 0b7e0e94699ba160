namespace BellaNo.Application;

/// <summary>
/// Tipo de movimiento de stock solicitado.
/// </summary>
public enum StockOperation
{
    /// <summary>Sumar unidades.</summary>
    Entry,

    /// <summary>Restar unidades.</summary>
    Exit,

    /// <summary>Corrección.</summary>
    Correction,

    /// <summary>Inventario físico.</summary>
    Inventory,
}
