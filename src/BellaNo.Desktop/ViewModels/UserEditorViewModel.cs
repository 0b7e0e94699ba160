/*
 * Drives the dialog that creates or edits a user account. Load fills the role list and the
 * permission checkboxes, and SaveAsync validates the form, builds a UserInput for AuthService and
 * closes the dialog on success. Choosing a role resets the checkboxes to that role's rights. The
 * owner account keeps its stored username, role, rights, discount cap and active flag. Roles is
 * only appended to, so Load is meant to run once, before the form is used.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

public sealed partial class UserEditorViewModel : DialogViewModelBase
{
    public UserEditorViewModel(AuthService auth)
    {
        _auth = auth;
        Roles = new ObservableCollection<Role>();
        Options = new ObservableCollection<PermissionOption>();
    }

    private readonly AuthService _auth;
    private User? _user;

    public override string Title =>
        _user is null ? "Nouvel employé" : (_user.IsOwner ? "Compte propriétaire" : "Modifier l'employé");

    public override double DialogWidth => 760;

    public ObservableCollection<Role> Roles { get; }
    public ObservableCollection<PermissionOption> Options { get; private set; }

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private Role? _selectedRole;
    [ObservableProperty] private string _maxDiscountText = "0";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;
    public bool IsNew => _user is null;
    public bool IsOwnerAccount => _user?.IsOwner ?? false;
    /// <summary>Le compte propriétaire garde tous les droits : ses cases sont figées.</summary>
    public bool CanEditRights => !IsOwnerAccount;
    public string PasswordHint => IsNew ? "Mot de passe *" : "Nouveau mot de passe (laisser vide = inchangé)";

    public void Load(User? user, IEnumerable<Role> roles)
    {
        _user = user;
        // The role named Propriétaire is offered only when the edited user is the owner.
        foreach (var r in roles.Where(r => r.Name != "Propriétaire" || (user?.IsOwner ?? false)))
            Roles.Add(r);
        Options = PermissionOption.All(user?.Permissions ?? Permission.None);
        if (user is null)
        {
            // For a new user this goes through the setter, so OnSelectedRoleChanged checks the
            // boxes from the first role's rights.
            SelectedRole = Roles.FirstOrDefault();
            return;
        }
        Username = user.Username;
        DisplayName = user.DisplayName;
        MaxDiscountText = user.MaxDiscount.ToString("0.##");
        IsActive = user.IsActive;
        // Going through the setter would overwrite the user's own rights with the role's, so the
        // notification is raised by hand instead.
        _selectedRole = Roles.FirstOrDefault(r => r.Id == user.RoleId); // setter direct, cases déjà cochées
        OnPropertyChanged(nameof(SelectedRole));
    }

    /// <summary>Compte enregistré, disponible pour l'appelant.</summary>
    public User? Saved { get; private set; }

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        // A negative cap such as -5 is rejected here, as is any text TryParseDecimal cannot read.
        // Each check sets one message and returns.
        if (!ImportService.TryParseDecimal(MaxDiscountText, out var maxDiscount) || maxDiscount < 0)
        {
            Error = "Plafond de remise invalide.";
            return;
        }
        if (IsNew && string.IsNullOrEmpty(Password))
        {
            Error = "Le mot de passe est obligatoire.";
            return;
        }
        // Even for the owner the password comes from the form, so the owner's password can still
        // be changed here.
        var input = IsOwnerAccount
            ? new UserInput(_user!.Username, DisplayName, Password, _user.RoleId, _user.Permissions, _user.MaxDiscount, true)
            : new UserInput(Username, DisplayName, Password, SelectedRole?.Id,
                PermissionOption.Combine(Options), maxDiscount, IsActive);
        try
        {
            IsBusy = true;
            Saved = await _auth.SaveUserAsync(_user?.Id, input);
            Close(true);
        }
        catch (BusinessException ex) { Error = ex.Message; }
        catch (Exception ex) { Error = "Enregistrement impossible : " + ex.Message; }
        finally { IsBusy = false; }
    }

    partial void OnSelectedRoleChanged(Role? value)
    {
        if (value is null) return;
        // Each option is checked only if the role holds all of its bits, so manual ticks are
        // discarded whenever the role changes.
        foreach (var o in Options) o.IsChecked = (value.Permissions & o.Permission) == o.Permission;
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
