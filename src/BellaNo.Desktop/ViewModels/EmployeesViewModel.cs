/*
 * Lets the owner manage employee accounts and roles. On navigation, both lists are loaded only for
 * an owner. Each editing command checks IsOwner again before it opens an editor dialog taken from
 * the service container. A dialog closed with true, or a successful delete, is followed by a fresh
 * LoadAsync, so the lists show the stored state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BellaNo.Application;
using BellaNo.Desktop.Services;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Gestion des employés et des rôles — réservée au propriétaire.</summary>
public sealed partial class EmployeesViewModel : ViewModelBase, INavigable
{
    private readonly AuthService _auth;
    private readonly UserSession _session;

    public EmployeesViewModel(AuthService auth, UserSession session)
    {
        _auth = auth;
        _session = session;
    }

    public ObservableCollection<User> Users { get; } = new();
    public ObservableCollection<Role> Roles { get; } = new();

    /// <summary>Pas de garde-fou de permission : le seul propriétaire gère les comptes.</summary>
    public bool IsOwner => _session.Current?.IsOwner == true;

    public Task OnNavigatedToAsync(object? parameter)
    {
        // A non-owner gets an error toast, and the lists are neither loaded nor cleared.
        if (!IsOwner)
        {
            // Un employé n'arrive normalement pas ici ; on n'affiche rien plutôt que des listes vides.
            Toasts.Error("Accès réservé au propriétaire.");
            return Task.CompletedTask;
        }
        return LoadAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async () =>
    {
        var users = await _auth.ListUsersAsync();
        var roles = await _auth.ListRolesAsync();
        Users.Clear();
        foreach (var u in users) Users.Add(u);
        Roles.Clear();
        foreach (var r in roles) Roles.Add(r);
    });

    [RelayCommand]
    private Task NewUserAsync() => EditUserAsync(null);

    [RelayCommand]
    private async Task EditUserAsync(User? user)
    {
        if (!IsOwner) return;
        var vm = App.Services.GetRequiredService<UserEditorViewModel>();
        // The editor is given the current Roles collection, so its role choices depend on roles
        // having been loaded already.
        vm.Load(user, Roles);
        var ok = Dialogs.Show(vm) == true;
        if (!ok) return;
        Toasts.Success(user is null ? "Employé créé." : "Employé enregistré.");
        await LoadAsync();
    }

    [RelayCommand]
    private Task NewRoleAsync() => EditRoleAsync(null);

    [RelayCommand]
    private async Task EditRoleAsync(Role? role)
    {
        if (!IsOwner) return;
        // The owner role is recognised only by its name. A null role stands for a new role and
        // passes this check.
        if (role?.Name == "Propriétaire")
        {
            Toasts.Warning("Le rôle Propriétaire n'est pas modifiable.");
            return;
        }
        var vm = App.Services.GetRequiredService<RoleEditorViewModel>();
        vm.Load(role);
        if (Dialogs.Show(vm) != true) return;
        Toasts.Success("Rôle enregistré.");
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteRoleAsync(Role role)
    {
        if (!IsOwner) return;
        // System roles are skipped silently, before any confirmation is shown.
        if (role.IsSystem) return;
        if (!Dialogs.Confirm("Supprimer le rôle", $"Supprimer le rôle « {role.Name} » ?", "Supprimer", danger: true))
            return;
        // The lists are reloaded only when RunAsync returns true, so after a failed delete the
        // role stays listed.
        if (await RunAsync(() => _auth.DeleteRoleAsync(role.Id), "Rôle supprimé."))
            await LoadAsync();
    }
}
