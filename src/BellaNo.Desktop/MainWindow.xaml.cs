using System.Windows;

namespace BellaNo.Desktop;

/// <summary>Fenêtre principale : l'écran actif de <see cref="ViewModels.MainViewModel"/> et les toasts.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
