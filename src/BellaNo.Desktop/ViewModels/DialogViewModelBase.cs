namespace BellaNo.Desktop.ViewModels;

/// <summary>Contenu d'une fenêtre de dialogue : titre, largeur, fermeture avec un résultat.</summary>
public abstract class DialogViewModelBase : ViewModelBase
{
    public virtual string Title => "";
    public virtual double DialogWidth => 640;

    /// <summary>Demande à la fenêtre hôte de se fermer avec ce résultat.</summary>
    public event Action<bool>? CloseRequested;

    protected void Close(bool result) => CloseRequested?.Invoke(result);
}
