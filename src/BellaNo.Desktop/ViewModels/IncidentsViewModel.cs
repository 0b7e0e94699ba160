namespace BellaNo.Desktop.ViewModels;

/// <summary>Vue modèle de la page des incidents, qu'aucun écran n'ouvre encore.</summary>
public sealed class IncidentsViewModel : ViewModelBase;
