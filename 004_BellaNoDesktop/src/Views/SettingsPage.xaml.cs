using System.Windows;
using System.Windows.Controls;
using BellaNo.Desktop.Services;
using BellaNo.Desktop.ViewModels;
using BellaNo.Domain;

namespace BellaNo.Desktop.Views;

public partial class SettingsPage : Page
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// A password box cannot be bound, so each change is copied into the view model by hand.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The type check makes this a no-op until the page's view model is attached.
        if (DataContext is SettingsViewModel vm)
            vm.TicketPassword = PasswordBox.Password;
    }
}
