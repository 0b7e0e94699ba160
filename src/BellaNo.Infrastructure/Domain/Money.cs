using System.Globalization;

namespace BellaNo.Domain;

public static class Money
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Arrondi à deux décimales (100/3 → 33.33).</summary>
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Format(decimal amount, string currency) => amount.ToString("N2", French) + " " + currency;
}
