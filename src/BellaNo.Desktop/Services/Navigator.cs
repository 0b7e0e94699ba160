using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.Services;

/// <summary>
/// Marque une page qui exige une permission pour s'ouvrir.
/// Le contrôle est effectué par le Navigator, avant même l'affichage.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RequiresPermissionAttribute(Permission permission) : Attribute
{
    public Permission Permission { get; } = permission;
}

/// <summary>
/// Affiche les pages (ViewModels) dans la zone de contenu de la fenêtre principale.
/// Les ViewModels sont résolus par injection de dépendances.
/// </summary>
public sealed class Navigator(IServiceProvider services, UserSession session, Toasts toasts)
{
    /// <summary>ViewModel actuellement affiché.</summary>
    public object? Current { get; private set; }

    /// <summary>Déclenché quand la nouvelle page est affichée.</summary>
    public event Action<object>? Navigated;

    public Task NavigateAsync<TViewModel>(object? parameter = null) where TViewModel : class =>
        NavigateAsync(typeof(TViewModel), parameter);

    public async Task NavigateAsync(Type viewModelType, object? parameter = null)
    {
        // Contrôle des droits côté code : une page protégée ne s'ouvre que si
        // l'utilisateur connecté a la permission — pas seulement « le bouton est caché ».
        var required = viewModelType.GetCustomAttributes(typeof(RequiresPermissionAttribute), false)
                                    .FirstOrDefault() as RequiresPermissionAttribute;
        // On denial nothing is resolved, and Current and the displayed page stay unchanged.
        if (required is not null && !session.Has(required.Permission))
        {
            toasts.Error("Accès refusé : vous n'avez pas le droit d'ouvrir cette page.");
            return;
        }

        services.GetRequiredService<ILogger<Navigator>>().LogInformation("Navigation → {Page} ({Parameter})", viewModelType.Name, parameter);
        var vm = services.GetRequiredService(viewModelType);
        // Current is set and Navigated is raised before OnNavigatedToAsync, so the page can show
        // while its data is still loading.
        Current = vm;
        Navigated?.Invoke(vm);

        if (vm is INavigable navigable)
        {
            try { await navigable.OnNavigatedToAsync(parameter); }
            catch (BusinessException ex) { toasts.Error(ex.Message); }
        }
    }
}
