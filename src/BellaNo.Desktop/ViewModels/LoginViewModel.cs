/*
 * Backs the login screen. LoadAsync fills ShopName from stored settings, and LicenseText
 * summarises the service's current license. LoginCommand authenticates through AuthService, then
 * asks the main view model to show the shell.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settings;
    private readonly LicenseService _license;

    public LoginViewModel(MainViewModel main, AuthService auth, SettingsService settings, LicenseService license)
    {
        _main = main;
        _auth = auth;
        _settings = settings;
        _license = license;
        _username = "";
        _password = "";
        _shopName = "";
    }

    public string LicenseText
    {
        get
        {
            // Recomputed on every read. Nothing in this class raises a change notification for it.
            var c = _license.Current;
            // Matches only a valid check whose Data is non-null, binding that Data to d; anything
            // else shows the plain label.
            return c is { IsValid: true, Data: { } d }
                ? $"Licence active · {d.ShopName} · {d.ExpiryLabel}"
                : "Licence";
        }
    }

    public async Task LoadAsync()
    {
        var s = await _settings.GetAsync();
        ShopName = s.ShopName;
    }

    [ObservableProperty] private string _username;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _shopName;

    [RelayCommand]
    private Task LoginAsync() => RunAsync(async () =>
    {
        // Clears any message left by a previous attempt.
        Error = null;
        try
        {
            await _auth.LoginAsync(Username, Password);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            Password = "";
            return;
        }
        // The password is also wiped on success, so it does not stay in the view model after
        // login.
        Password = "";
        await _main.ShowShellAsync();
    });
}
