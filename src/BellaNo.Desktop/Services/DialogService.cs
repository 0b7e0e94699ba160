using System.Linq;
using System.Windows;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Services;

/// <summary>
/// Affichage modal des dialogues internes (remplace MessageBox et InputDialog.Show). Les
/// commandes des ViewModels restent testables : elles passent par ce service, jamais par
/// une boîte Windows.
/// </summary>
public sealed class DialogService
{
    /// <summary>Ouvre la fenêtre de dialogue comme modale de la fenêtre active et retourne le résultat.</summary>
    public bool? Show(DialogViewModelBase vm)
    {
        // Owner is the active window, else MainWindow, so a dialog opened from another dialog
        // stays above it.
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current.MainWindow;
        var window = new DialogWindow { DataContext = vm, Owner = owner };
        // Setting DialogResult closes the modal; WPF throws InvalidOperationException when the
        // window isn't shown by ShowDialog, so Close is the fallback.
        vm.CloseRequested += result =>
        {
            try { window.DialogResult = result; }
            catch (InvalidOperationException) { window.Close(); }
        };
        return window.ShowDialog();
    }

    /// <summary>
    /// Only an explicit confirm returns true; cancel or closing the window (null) gives false.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText = "Confirmer", bool danger = false)
        => Show(new MessageDialogViewModel(title, message, confirmText, "Annuler",
            danger ? MessageKind.Danger : MessageKind.Question)) == true;

    public void Alert(string title, string message, MessageKind kind = MessageKind.Info)
        => Show(new MessageDialogViewModel(title, message, "OK", null, kind));

    /// <summary>Saisie de texte ; retourne null si annulé.</summary>
    public string? Prompt(string title, string message, string label, string initial = "",
        bool required = true, bool multiline = false)
    {
        var vm = new PromptDialogViewModel(title, message, label, initial, required, multiline);
        // The value is trimmed only after OK, so callers never get surrounding spaces.
        return Show(vm) == true ? vm.Value.Trim() : null;
    }

    /// <summary>Saisie numérique (montants) ; retourne null si annulé.</summary>
    public decimal? PromptNumber(string title, string message, string label, decimal? initial = null)
    {
        // Format "0.##" keeps at most two decimals: 12.50 shows as 12.5, 3.456 as 3.46.
        var vm = new PromptDialogViewModel(title, message, label, initial?.ToString("0.##") ?? "", true, false)
        { Numeric = true };
        return Show(vm) == true ? vm.Number : null;
    }

    /// <summary>Choix d'un fichier (dialogue du système, exception documentée aux modales internes).</summary>
    public string? OpenFile(string filter, string? title = null)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, Title = title ?? "Ouvrir" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SaveFile(string filter, string defaultName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = defaultName };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
