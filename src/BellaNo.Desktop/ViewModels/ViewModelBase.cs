/*
 * Base for the screen view models. It provides Toasts and Dialogs, resolved from the application's
 * service provider on each access, and RunAsync. RunAsync wraps an action with the IsBusy flag and
 * turns a BusinessException into an error toast, while any other exception is logged and shown in
 * a dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    protected static Toasts Toasts => App.Services.GetRequiredService<Toasts>();
    protected static DialogService Dialogs => App.Services.GetRequiredService<DialogService>();
    /// <summary>Lance une action avec indicateur d'attente et gestion d'erreurs commune.</summary>
    protected async Task<bool> RunAsync(Func<Task> action, string? successMessage = null)
    {
        // A call made while another is running returns false without running its action, so
        // callers must treat false as not done.
        if (IsBusy) return false;
        IsBusy = true;
        try
        {
            await action();
            if (successMessage is not null)
                Toasts.Success(successMessage);
            return true;
        }
        catch (BusinessException ex)
        {
            // Erreurs métier : informations pour l'utilisateur, pas un bug.
            Toasts.Error(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<ILogger<ViewModelBase>>()
               .LogError(ex, "Erreur inattendue dans {Vm}", GetType().Name);
            Dialogs.Alert("Erreur inattendue",
                "L'opération n'a pas pu aboutir.\n\n" + ex.Message, MessageKind.Danger);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
