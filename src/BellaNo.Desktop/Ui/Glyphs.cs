/*
 * Regroupe sous des noms de modules les icônes de la police Segoe Fluent Icons ; chaque constante
 * est une chaîne d'un seul caractère Unicode, à afficher dans un texte utilisant cette police.
 */
namespace BellaNo.Desktop.Ui;

/// <summary>Glyphes de la police Segoe Fluent Icons.</summary>
public static class Glyphs
{
    public const string Home = "\uE80F";
    public const string Cart = "\uE7BF";
    public const string Product = "\uE7B8";
    public const string Stock = "\uE8F1";
    public const string Purchase = "\uE719";
    public const string Supplier = "\uE806";
    public const string Customers = "\uE716";
    public const string Reports = "\uE9D2";
    public const string Employees = "\uE77B";
    public const string History = "\uE81C";
    public const string Settings = "\uE713";
    public const string Cash = "\uE8C7";
    /// <summary>
    /// Seul code au-delà de U+F000 ; tous les autres se situent entre U+E716 et U+E9D2.
    /// </summary>
    public const string Category = "\uF0E2";
    public const string Phone = "\uE8EA";
    public const string Repair = "\uE90F";
}
