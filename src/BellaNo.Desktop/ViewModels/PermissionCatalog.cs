/*
 * Lists the thirteen grantable permissions, in a fixed order, each paired with the French label
 * shown beside its checkbox in the employee and role forms.
 */
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>Les droits cochables dans les fiches employé et rôle, avec leur libellé.</summary>
public static class PermissionCatalog
{
    /// <summary>
    /// Built once when the class is first used, and exposed as a read-only list of tuples.
    /// </summary>
    public static IReadOnlyList<(Permission Permission, string Label)> Items { get; } =
    [
        (Permission.Sales, "Vendre (caisse, tickets en attente, historique, réimpression)"),
        (Permission.PriceChange, "Accorder des remises"),
        (Permission.ReturnRefund, "Retours et annulations de ventes"),
        (Permission.Cash, "Gérer la caisse"),
        (Permission.Clients, "Clients"),
        (Permission.Products, "Catalogue (produits, catégories, téléphones, import)"),
        (Permission.Stock, "Stock et mouvements"),
        (Permission.Reports, "Statistiques"),
        (Permission.Export, "Exports"),
        (Permission.Purchases, "Achats et fournisseurs"),
        (Permission.CostPrices, "Voir les prix d'achat, coûts et bénéfices"),
        (Permission.Repairs, "Réparations"),
        (Permission.Settings, "Paramètres"),
    ];
}
