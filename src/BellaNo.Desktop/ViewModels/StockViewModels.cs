using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BellaNo.Application;
using BellaNo.Domain;
using BellaNo.Infrastructure;

namespace BellaNo.Desktop.ViewModels;

// ---------------- Dialogue entrée / sortie / correction --------------------

public sealed partial class StockMovementViewModel : DialogViewModelBase
{
    private readonly StockService _stock;
    private Product _product;

    public StockMovementViewModel(StockService stock)
    {
        _stock = stock;
        // Placeholder product so ProductName and CurrentQuantity never hit null before Init is
        // called.
        _product = new Product();
        _quantityText = "";
        _reason = "";
    }

    public StockOperation Operation { get; private set; }

    public override string Title => Operation switch
    {
        StockOperation.Entry => "Entrée de stock",
        StockOperation.Exit => "Sortie de stock",
        StockOperation.Correction => "Correction de stock",
        _ => "Inventaire"
    };

    public override double DialogWidth => 500;
    public string ProductName => _product.Name;
    public decimal CurrentQuantity => _product.Quantity;
    public bool ReasonRequired => Operation != StockOperation.Entry;

    public string QuantityLabel => Operation switch
    {
        StockOperation.Entry => "Quantité ajoutée",
        StockOperation.Exit => "Quantité retirée",
        StockOperation.Correction => "Variation (+ ou −, ex. -2)",
        _ => "Quantité comptée"
    };

    /// <summary>Libellé du champ de saisie du motif (indique s'il est obligatoire).</summary>
    public string ReasonLabel => ReasonRequired ? "Motif *" : "Motif (facultatif)";

    public void Init(Product product, StockOperation op)
    {
        _product = product;
        Operation = op;
        // An empty property name tells WPF bindings that every property changed, so Title, labels,
        // ReasonRequired and CurrentQuantity all re-read after the product and operation are
        // swapped.
        OnPropertyChanged(""); // rafraîchit les libellés dépendant du produit
    }

    /// <summary>Quantité lue dans le champ de saisie (virgule ou point, signe − accepté).</summary>
    private bool TryQuantity(out decimal q) => ImportService.TryParseDecimal(QuantityText.Trim().Replace('−', '-'), out q);

    /// <summary>Stock résultant de l'opération, affiché en aperçu (nul tant que la saisie est invalide).</summary>
    public decimal? NewQuantity => TryQuantity(out var q) ? Operation switch
    {
        StockOperation.Entry => CurrentQuantity + q,
        StockOperation.Exit => CurrentQuantity - q,
        StockOperation.Correction => CurrentQuantity + q,
        _ => q  // inventaire : quantité comptée
    } : null;

    public bool HasPreview => NewQuantity is not null;

    [ObservableProperty] private string _quantityText;
    [ObservableProperty] private string _reason;
    [ObservableProperty] private string? _error;

    partial void OnQuantityTextChanged(string value)
    {
        OnPropertyChanged(nameof(NewQuantity));
        OnPropertyChanged("HasPreview"); // masque l'aperçu si la saisie est invalide
    }

    [RelayCommand]
    private async Task ConfirmAsync() => await RunAsync(async () =>
    {
        Error = null;
        // Validation runs before the service call, so an invalid entry never reaches AdjustAsync;
        // only BusinessException is shown inline, anything else propagates to RunAsync.
        if (!TryQuantity(out var q)) { Error = "Saisissez une quantité valide."; return; }
        if (ReasonRequired && string.IsNullOrWhiteSpace(Reason)) { Error = "Le motif est obligatoire."; return; }
        try
        {
            await _stock.AdjustAsync(_product.Id, Operation, q, Reason);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        // Reached only after AdjustAsync succeeds; an error leaves the dialog open with the
        // message.
        Toasts.Success($"Stock de « {_product.Name} » mis à jour.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}

// ---------------- Historique des mouvements --------------------

/// <summary>
/// Ligne de l'historique, enrichie d'indications d'affichage : le sens de la
/// variation (colorée côté vue) et un libellé humain du type de mouvement.
/// </summary>
public sealed record MovementRow(StockMovement Movement)
{
    /// <summary>
    /// Zero counts as an entry, so a movement of 0 is shown with the "in" direction.
    /// </summary>
    public bool IsIn => Movement.Quantity >= 0;

    /// <summary>Type du mouvement, traduit (l'identifiant technique reste accessible dans <see cref="Movement"/>).</summary>
    public string TypeLabel => Movement.Type switch
    {
        StockMovementType.Sale => "Vente",
        StockMovementType.SaleReversal => "Annulation de vente",
        StockMovementType.Refund => "Retour client",
        StockMovementType.Purchase => "Achat",
        StockMovementType.In => "Entrée",
        StockMovementType.Out => "Sortie",
        StockMovementType.Adjustment => "Correction",
        StockMovementType.Inventory => "Inventaire",
        StockMovementType.InitialStock => "Stock initial",
        StockMovementType.RepairUse => "Pièce utilisée (réparation)",
        StockMovementType.ReturnToStock => "Pièce remise en stock (réparation)",
        _ => Movement.Type.ToString()
    };
}
