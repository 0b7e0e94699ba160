namespace BellaNo.Application;

/// <summary>Resultado de normalizar una fila cruda de importación.</summary>
public enum ImportRowStatus
{
    /// <summary>Fila normalizada y lista para crear la entidad.</summary>
    Ok,

    /// <summary>Fila con datos inválidos o faltantes.</summary>
    Error,

    /// <summary>La clave ya existe.</summary>
    Duplicate,
}
