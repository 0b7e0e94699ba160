/*
 * Handles first-owner setup, login with a temporary lockout, password changes, and owner-only
 * management of users and roles. Each method opens its own context through DbAsync and disposes it
 * on return. Changes and their audit entry are written together by one SaveChangesAsync.
 * Authorization reads the shared UserSession, which LoginAsync and Logout also update. The stored
 * owner account is guarded: it cannot be deactivated, and its role, permissions and active flag
 * are never taken from input.
 */
using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>
/// Edit payload for SaveUserAsync. An empty Password keeps the stored hash on edit. RoleId,
/// Permissions and IsActive are ignored when the target is the owner.
/// </summary>
public sealed record UserInput(string Username, string DisplayName, string Password, int? RoleId, Permission Permissions, decimal MaxDiscount, bool IsActive);

/// <summary>
/// DbAsync, Now, Session, Required and NonNegative are not declared here, so they come from
/// ServiceBase, which receives all three constructor arguments.
/// </summary>
public sealed class AuthService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : ServiceBase(f, s, c)
{
    /// <summary>5 tentatives ratées bloquent 1 min.</summary>
    public const int MaxFailedLogins = 5;

    public async Task<bool> HasOwnerAsync()
    {
        await using var db = await DbAsync();
        return await db.Users.AnyAsync(u => u.IsOwner);
    }

    public async Task<User> CreateOwnerAsync(string username, string displayName, string password)
    {
        await using var db = await DbAsync();
        // Any existing owner row blocks this call, so setup can succeed only once.
        if (await db.Users.AnyAsync(u => u.IsOwner))
        {
            throw new BusinessException("Le propriétaire existe déjà.");
        }

        ValidatePassword(password);
        // FirstAsync throws if no role with this exact name is stored, so that role must exist
        // before setup.
        var ownerRole = await db.Roles.FirstAsync(r => r.Name == "Propriétaire");
        var user = new User
        {
            Username = Required(username, "Nom d'utilisateur"),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            IsOwner = true,
            RoleId = ownerRole.Id,
            Permissions = Permission.All,
            MaxDiscount = 0,
            CreatedAt = Now
        };
        db.Users.Add(user);
        // The actor is null because nobody is signed in during setup.
        db.Audit(null, "Création propriétaire", user.Username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<User> LoginAsync(string username, string password)
    {
        await using var db = await DbAsync();
        // The input is trimmed but compared exactly with the stored name. Role is loaded so the
        // session user carries it.
        var user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Username == username.Trim());
        // Unknown and inactive accounts get the same message as a wrong password.
        if (user == null || !user.IsActive)
        {
            throw new BusinessException("Identifiants incorrects.");
        }

        // The lock is checked before the password, so even the right password is refused until Now
        // passes the stored time.
        if (user.LockedUntil is { } until && until > Now)
        {
            throw new BusinessException($"Compte bloqué jusqu'à {until:HH:mm:ss} après trop d'essais.");
        }

        if (!PasswordHasher.Verify(password, user.PasswordHash))
        {
            user.FailedLogins++;
            // On the fifth failure the lock is set to Now plus one minute and the counter goes
            // back to 0. Once the lock expires, five more failures are needed to lock again.
            if (user.FailedLogins >= MaxFailedLogins)
            {
                user.LockedUntil = Now.AddMinutes(1);
                user.FailedLogins = 0;
            }

            db.Audit(user.Id, "Échec connexion", null, Now);
            // Saved before throwing, so the counter and lock persist across attempts.
            await db.SaveChangesAsync();
            throw new BusinessException("Identifiants incorrects.");
        }

        user.FailedLogins = 0;
        user.LockedUntil = null;
        user.LastLoginAt = Now;
        db.Audit(user.Id, "Connexion", null, Now);
        await db.SaveChangesAsync();
        // The session changes only after the success has been saved.
        Session.SignIn(user);
        return user;
    }

    public void Logout() => Session.SignOut();

    public async Task ChangeOwnPasswordAsync(string current, string next)
    {
        var me = Session.Current ?? throw new PermissionDeniedException("Aucun utilisateur connecté.");
        await using var db = await DbAsync();
        // The row is reloaded by the session user's id so the check uses the current stored hash.
        var user = await db.Users.FirstAsync(u => u.Id == me.Id);
        if (!PasswordHasher.Verify(current, user.PasswordHash))
        {
            throw new BusinessException("Mot de passe actuel incorrect.");
        }

        ValidatePassword(next);
        user.PasswordHash = PasswordHasher.Hash(next);
        db.Audit(user.Id, "Changement mot de passe", null, Now);
        await db.SaveChangesAsync();
    }

    public async Task<List<User>> ListUsersAsync()
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        // Descending on IsOwner puts the owner first, then the others by username.
        return await db.Users.Include(u => u.Role).OrderByDescending(u => u.IsOwner).ThenBy(u => u.Username).ToListAsync();
    }

    public async Task<User> SaveUserAsync(int? id, UserInput input)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        var username = Required(input.Username, "Nom d'utilisateur");
        // Excluding the edited id lets a user keep its own name. For a new user, id is null, so 0
        // is used.
        if (await db.Users.AnyAsync(u => u.Username == username && u.Id != (id ?? 0)))
        {
            throw new BusinessException("Ce nom d'utilisateur existe déjà.");
        }

        NonNegative(input.MaxDiscount, "Plafond de remise");
        User user;
        if (id == null)
        {
            // A password is mandatory only on creation.
            if (string.IsNullOrEmpty(input.Password))
            {
                throw new BusinessException("Le mot de passe est obligatoire.");
            }

            user = new User { CreatedAt = Now };
            db.Users.Add(user);
        }
        else
        {
            user = await db.Users.FirstOrDefaultAsync(u => u.Id == id) ?? throw new BusinessException("Utilisateur introuvable.");
            // The owner can be edited but never deactivated.
            if (user.IsOwner && !input.IsActive)
            {
                throw new BusinessException("Le compte propriétaire ne peut pas être désactivé.");
            }
        }

        if (!string.IsNullOrEmpty(input.Password))
        {
            ValidatePassword(input.Password);
            user.PasswordHash = PasswordHasher.Hash(input.Password);
        }

        user.Username = username;
        user.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? username : input.DisplayName.Trim();
        // For the owner these fields keep their values, so the Permission.All set at creation
        // stays.
        if (!user.IsOwner)
        {
            user.RoleId = input.RoleId;
            user.Permissions = input.Permissions;
            user.IsActive = input.IsActive;
        }

        user.MaxDiscount = input.MaxDiscount;
        // The signed-in owner is recorded as the actor.
        db.Audit(owner.Id, id == null ? "Création employé" : "Modification employé", username, Now);
        await db.SaveChangesAsync();
        return user;
    }

    public async Task<List<Role>> ListRolesAsync()
    {
        await using var db = await DbAsync();
        // Unlike the other role methods, this one has no owner check.
        return await db.Roles.OrderBy(r => r.Id).ToListAsync();
    }

    public async Task<Role> SaveRoleAsync(int? id, string name, Permission permissions)
    {
        var owner = Session.RequireOwner();
        await using var db = await DbAsync();
        name = Required(name, "Nom du rôle");
        // Role names are unique. This also blocks renaming another role to the protected
        // owner-role name while that role exists.
        if (await db.Roles.AnyAsync(r => r.Name == name && r.Id != (id ?? 0)))
        {
            throw new BusinessException("Ce rôle existe déjà.");
        }

        var role = id == null ? db.Roles.Add(new Role()).Entity : await db.Roles.FirstAsync(r => r.Id == id);
        // The stored name is checked before it is overwritten, so the owner role cannot be edited.
        if (role.Name == "Propriétaire")
        {
            throw new BusinessException("Le rôle Propriétaire n'est pas modifiable.");
        }

        role.Name = name;
        role.Permissions = permissions;
        db.Audit(owner.Id, "Rôle enregistré", name, Now);
        await db.SaveChangesAsync();
        return role;
    }

    public async Task DeleteRoleAsync(int id)
    {
        Session.RequireOwner();
        await using var db = await DbAsync();
        var role = await db.Roles.FirstAsync(r => r.Id == id);
        if (role.IsSystem)
        {
            throw new BusinessException("Les rôles prédéfinis ne peuvent pas être supprimés.");
        }

        // A role still assigned to any user is refused, whether the user is active or not.
        if (await db.Users.AnyAsync(u => u.RoleId == id))
        {
            throw new BusinessException("Ce rôle est attribué à des employés.");
        }

        db.Roles.Remove(role);
        await db.SaveChangesAsync();
    }

    private static void ValidatePassword(string password)
    {
        // Passwords need at least four characters: "abc" is rejected, "abcd" passes.
        if (password.Length < 4)
        {
            throw new BusinessException("Le mot de passe doit contenir au moins 4 caractères.");
        }
    }
}
