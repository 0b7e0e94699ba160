using System.Windows;
using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// The data context is the <see cref="SettingsViewModel"/> shown by its template.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A password box cannot be bound, so each change is copied into the view model by hand.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The type check makes this a no-op until the page's view model is attached.
        if (DataContext is SettingsViewModel vm)
        {
            vm.CurrentPassword = PasswordBox.Password;
            vm.NewPassword = NewPasswordBox.Password;
            vm.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }
}
