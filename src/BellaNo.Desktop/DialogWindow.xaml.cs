using System.Windows;

namespace BellaNo.Desktop;

/// <summary>Fenêtre modale qui affiche un <see cref="ViewModels.DialogViewModelBase"/>.</summary>
public partial class DialogWindow : Window
{
    public DialogWindow() => InitializeComponent();
}
