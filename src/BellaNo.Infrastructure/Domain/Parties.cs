namespace BellaNo.Domain;

public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsOwner { get; set; }
    public int? RoleId { get; set; }
    public Role? Role { get; set; }
    public Permission Permissions { get; set; }
    /// <summary>Plafond de remise de cet utilisateur.</summary>
    public decimal MaxDiscount { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime? LockedUntil { get; set; }
    public int FailedLogins { get; set; }

    /// <summary>Le propriétaire a tous les droits ; sinon chaque droit demandé doit être coché.</summary>
    public bool Has(Permission p) => IsOwner || (Permissions & p) == p;
}

public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Permission Permissions { get; set; }
    /// <summary>Rôle prédéfini : il ne peut pas être supprimé.</summary>
    public bool IsSystem { get; set; }
}

public class AuditEntry
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public string Action { get; set; } = "";
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Compteur de numérotation (« V2026 », « EAN-INTERNE »…).</summary>
public class Counter
{
    public string Name { get; set; } = "";
    public long Value { get; set; }
}

public class AppSetting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
