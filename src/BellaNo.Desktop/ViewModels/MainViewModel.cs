using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Racine : héberge l'écran actif (activation → assistant 1er compte → connexion →
/// interface).</summary>
public sealed partial class MainViewModel(IServiceProvider services, LicenseService license, AuthService auth)
    : ViewModelBase
{
    [ObservableProperty] private object? _screen;

    /// <summary>Le hôte des toasts se monte sur chaque écran (fenêtre d'activation comprise).</summary>
    public Toasts ToastHost => Toasts;

    public async Task StartAsync()
    {
        var check = await license.CheckAsync();
        // An invalid licence stops here. Activation later resumes through AfterLicenseAsync.
        if (!check.IsValid) Screen = new ActivationViewModel(this, license, check);
        else await AfterLicenseAsync();
    }

    /// <summary>Appelé aussi par l'écran d'activation une fois la licence confirmée.</summary>
    public async Task AfterLicenseAsync()
    {
        // Without an owner account there is nobody to log in, so the first-account setup runs
        // instead.
        if (await auth.HasOwnerAsync()) await ShowLoginScreenAsync();
        else Screen = services.GetRequiredService<SetupViewModel>();
    }

    private async Task ShowLoginScreenAsync()
    {
        var login = services.GetRequiredService<LoginViewModel>();
        // Profiles load before the screen is shown, so the list is never empty on display.
        await login.LoadAsync(); // liste des profils actifs
        Screen = login;
    }

    public async Task ShowShellAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        // The shell is shown before initialisation so the frame appears while the menu, licence
        // and alerts load.
        Screen = shell;
        await shell.InitializeAsync();
    }

    public async Task ShowLoginAsync()
    {
        // Une vente en cours se remet en attente avant de fermer la session — jamais perdue.
        await services.GetRequiredService<PosViewModel>().HoldForExitAsync();
        auth.Logout();
        await ShowLoginScreenAsync();
    }
}
