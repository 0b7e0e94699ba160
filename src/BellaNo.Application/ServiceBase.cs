using Microsoft.EntityFrameworkCore;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Application;

/// <summary>Socle des services métier : session, heure locale et contexte court par opération.</summary>
public abstract class ServiceBase(IDbContextFactory<ClickDbContext> factory, UserSession session, TimeProvider clock)
{
    protected UserSession Session { get; } = session;

    /// <summary>Heure locale de l'horloge injectée.</summary>
    protected DateTime Now => clock.GetLocalNow().DateTime;

    /// <summary>Nouveau contexte, à libérer par l'appelant.</summary>
    protected Task<ClickDbContext> DbAsync() => factory.CreateDbContextAsync();

    /// <summary>Texte obligatoire, rendu sans espaces autour.</summary>
    protected static string Required(string? value, string fieldLabel) =>
        string.IsNullOrWhiteSpace(value) ? throw new BusinessException($"« {fieldLabel} » est obligatoire.") : value.Trim();

    protected static void NonNegative(decimal value, string fieldLabel)
    {
        if (value < 0) throw new BusinessException($"« {fieldLabel} » ne peut pas être négatif.");
    }
}
