/*
 * Runs a two-step first-run wizard: step 1 gathers shop details, step 2 the owner account. Next
 * checks only the shop name before moving on, and Back returns to step 1 without clearing
 * anything. FinishAsync validates the account, writes the shop fields into the stored settings,
 * creates the owner, logs in and opens the shell. If owner creation fails, the settings saved just
 * before it stay saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Premier lancement : assistant de paramétrage du commerce et création du compte propriétaire.</summary>
public sealed partial class SetupViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settings;

    public SetupViewModel(MainViewModel main, AuthService auth, SettingsService settings)
    {
        _main = main;
        _auth = auth;
        _settings = settings;
        _step = 1;
        _shopName = "";
        _address = "";
        _phone = "";
        // Default ticket width, stored later as TicketWidthMm.
        _ticketWidth = 80;
        _username = "";
        _displayName = "";
        _password = "";
        _confirm = "";
    }

    /// <summary>
    /// Next and Back only ever set this to 1 or 2.
    /// </summary>
    [ObservableProperty] private int _step;

    // Étape 1 — le commerce
    [ObservableProperty] private string _shopName;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private int _ticketWidth;

    // Étape 2 — le compte
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _displayName;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string _confirm;

    [ObservableProperty] private string? _error;

    [RelayCommand]
    private void Next()
    {
        Error = null;
        // Whitespace-only names are rejected here; FinishAsync trims the name before saving.
        if (string.IsNullOrWhiteSpace(ShopName)) { Error = "Indiquez le nom du commerce."; return; }
        Step = 2;
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        Step = 1;
    }

    [RelayCommand]
    private Task FinishAsync() => RunAsync(async () =>
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Username)) { Error = "Choisissez un nom d'utilisateur."; return; }
        // The mismatch check runs before the length check. For example, "abc" against "abd"
        // reports the mismatch, not the short length.
        if (Password != Confirm) { Error = "Les mots de passe ne correspondent pas."; return; }
        // Length counts untrimmed characters: "12345" is refused and "123456" passes. DisplayName
        // is not checked at all.
        if (Password.Length < 6) { Error = "Le mot de passe du propriétaire doit contenir au moins 6 caractères."; return; }

        // Loads the existing settings record and overwrites only the four shop fields, so other
        // settings are kept.
        var settings = await _settings.GetAsync();
        settings.ShopName = ShopName.Trim();
        // Blank optional fields are stored as null rather than an empty string.
        settings.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        settings.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        settings.TicketWidthMm = TicketWidth;
        await _settings.SaveInternalAsync(settings, null);

        await _auth.CreateOwnerAsync(Username, DisplayName, Password);
        // Logs in with the same credentials just used, so the shell opens as the new owner.
        await _auth.LoginAsync(Username, Password);
        Toasts.Success("Bienvenue dans BellaNo !");
        await _main.ShowShellAsync();
    });
}
