/*
 * Holds the signed-in user and chosen culture in memory. Services consult it for authorization,
 * and listeners are told through Changed when the user signs in or out.
 */
using BellaNo.Domain;

namespace BellaNo.Application;

public sealed class UserSession
{
    public User? Current { get; private set; }
    public string Culture { get; private set; } = "fr";
    /// <summary>
    /// Raised by SignIn and SignOut only. SetCulture does not raise it.
    /// </summary>
    public event Action? Changed;

    public void SignIn(User user) { Current = user; Changed?.Invoke(); }
    public void SignOut() { Current = null; Changed?.Invoke(); }
    public void SetCulture(string culture) { Culture = culture; }

    /// <summary>
    /// False when nobody is signed in.
    /// </summary>
    public bool Has(Permission permission) => Current?.Has(permission) == true;

    /// <summary>Returns the signed-in user when they hold the permission.</summary>
    public User Require(Permission permission, string? message = null)
    {
        // No user and a missing permission throw separately, and the caller may override only the
        // second message.
        if (Current == null)
        {
            throw new PermissionDeniedException("Aucun utilisateur connecté.");
        }

        if (!Current.Has(permission))
        {
            throw new PermissionDeniedException(message ?? "Vous n'avez pas le droit d'effectuer cette action.");
        }

        return Current;
    }

    public User RequireOwner()
    {
        // Fails both when nobody is signed in and when the user is not the owner.
        if (Current?.IsOwner != true)
        {
            throw new PermissionDeniedException("Cette action réservée au propriétaire requiert votre autorisation.");
        }

        return Current;
    }
}
