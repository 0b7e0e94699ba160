/*
 * Drives a product import dialog in three steps: the user saves a CSV template that holds only the
 * header row, picks a filled Excel or CSV file to preview, then commits. ChooseFileAsync gets
 * preview rows from the import service, replaces Rows with them and calls UpdateCounts.
 * UpdateCounts recounts ready, error and duplicate rows and refreshes the derived properties and
 * the import command's enabled state. ImportAsync passes every row in Rows, including error and
 * duplicate rows, to the service's commit and closes with a true result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text;
using BellaNo.Application;
using BellaNo.Domain;

namespace BellaNo.Desktop.ViewModels;

/// <summary>
/// Import produits : on télécharge le modèle CSV, on le remplit, on le choisit
/// → aperçu ligne à ligne (prêtes, en erreur, doublons) → import.
/// </summary>
public sealed partial class ImportProductsViewModel : DialogViewModelBase
{
    /// <summary>En-tête du modèle CSV — colonnes attendues.</summary>
    public const string TemplateHeader =
        "Nom;Code-barres;Référence;Catégorie;Marque;Prix achat;Prix vente;Quantité;Stock min;Unité";

    private readonly ImportService _import;

    public ImportProductsViewModel(ImportService import)
    {
        _import = import;
        Rows = new ObservableCollection<ImportRow>();
    }

    public override string Title => "Importer des produits";
    public override double DialogWidth => 920;

    public ObservableCollection<ImportRow> Rows { get; }

    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private int _readyCount;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _duplicateCount;

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Example: a ReadyCount of 1 gives "Importer 1 produit", while 0 or 3 give the plural. The
    /// label is only re-raised by UpdateCounts, not when ReadyCount changes.
    /// </summary>
    public string ImportLabel =>
        ReadyCount == 1 ? "Importer 1 produit" : $"Importer {ReadyCount} produits";

    [RelayCommand]
    private void DownloadTemplate()
    {
        // A null path ends the command without writing anything.
        var path = Dialogs.SaveFile("Fichier CSV (*.csv)|*.csv", "modele-produits-bellano.csv");
        if (path is null) return;
        // Only the header plus a CRLF is written, and write or access errors become error toasts
        // instead of propagating.
        try
        {
            // CSV « ; » en UTF-8 avec BOM → s'ouvre directement dans Excel.
            File.WriteAllText(path, TemplateHeader + "\r\n",
                new UTF8Encoding(true));
            Toasts.Success("Modèle CSV enregistré.");
        }
        catch (IOException ex) { Toasts.Error("Impossible d'écrire le fichier : " + ex.Message); }
        catch (UnauthorizedAccessException) { Toasts.Error("Accès refusé à cet emplacement."); }
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = Dialogs.OpenFile("Excel ou CSV (*.xlsx;*.csv)|*.xlsx;*.csv", "Fichier de produits");
        if (path is null) return;
        await RunAsync(async () =>
        {
            List<ImportRow> preview;
            // An IOException is rethrown as a BusinessException with the original message
            // appended, and other exceptions pass through unchanged.
            try { preview = await _import.PreviewAsync(path); }
            catch (IOException ex)
            {
                // Fichier verrouillé par Excel & co.
                throw new BusinessException("Lecture impossible (fichier ouvert dans Excel ?) : " + ex.Message);
            }

            // Rows is cleared only after the preview succeeds, so a failed read keeps the previous
            // preview and counts.
            Rows.Clear();
            foreach (var r in preview) Rows.Add(r);
            FileName = Path.GetFileName(path);
            // Refilling Rows does not notify HasRows, ImportLabel or CanImport, so the counts must
            // be recomputed here.
            UpdateCounts();
        });
    }

    /// <summary>
    /// CanImport is only re-evaluated when UpdateCounts calls NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var count = await _import.CommitAsync(Rows.ToList());
        // The toast uses the count returned by the service, not ReadyCount.
        Toasts.Success(count == 1 ? "1 produit importé." : $"{count} produits importés.");
        Close(true);
    });

    private bool CanImport() => ReadyCount > 0;

    [RelayCommand]
    private void Cancel() => Close(false);

    /// <summary>Recalcule les compteurs et le libellé du bouton d'import.</summary>
    private void UpdateCounts()
    {
        ReadyCount = Rows.Count(r => r.Status == ImportRowStatus.Ok);
        ErrorCount = Rows.Count(r => r.Status == ImportRowStatus.Error);
        DuplicateCount = Rows.Count(r => r.Status == ImportRowStatus.Duplicate);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ImportLabel));
        ImportCommand.NotifyCanExecuteChanged();
    }
}
