namespace BellaNo.Desktop.ViewModels;

/// <summary>Nature d'un message de dialogue.</summary>
public enum MessageKind { Info, Question, Success, Danger }
