namespace BellaNo.Desktop.Services;

/// <summary>Page prévenue lorsqu'on y navigue, avec un paramètre facultatif.</summary>
public interface INavigable
{
    /// <summary>
    /// The parameter is null when navigation passes none, so implementations must accept null.
    /// </summary>
    Task OnNavigatedToAsync(object? parameter);
}
