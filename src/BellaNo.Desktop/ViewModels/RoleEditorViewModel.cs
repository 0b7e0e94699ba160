/*
 * Dialog that edits a role's name and permission flags. Load takes an existing role, or null for a
 * new one, and builds a fresh checkbox list from its flags. Save sends the id, the name and the
 * recombined flags to the auth service and closes the dialog only on success. A business error
 * stays in the dialog as Error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Création ou modification d'un rôle : son nom et ses droits.</summary>
public sealed partial class RoleEditorViewModel(AuthService auth) : DialogViewModelBase
{
    private Role? _role;

    public override string Title => _role is null ? "Nouveau rôle" : "Modifier le rôle";
    public override double DialogWidth => 560;

    /// <summary>
    /// Load replaces the whole collection rather than clearing it, so Load raises the change
    /// notification itself.
    /// </summary>
    public ObservableCollection<PermissionOption> Options { get; private set; } = [];

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _error;

    public void Load(Role? role)
    {
        _role = role;
        Name = role?.Name ?? "";
        // A new role starts from Permission.None, so every box is unticked.
        Options = PermissionOption.All(role?.Permissions ?? Permission.None);
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(Title));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        Error = null;
        try
        {
            // A null id stands for a new role.
            await auth.SaveRoleAsync(_role?.Id, Name, PermissionOption.Combine(Options));
            Close(true);
        }
        catch (BusinessException ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}
