namespace BellaNo.Application;

/// <summary>Tipo de periodo de un reporte.</summary>
public enum PeriodKind { Today, Yesterday, Week, Month, Year, Custom }
