using System.Windows;
using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

/// <summary>The first-run assistant; its data context is the <see cref="SetupViewModel"/> shown by its template.</summary>
public partial class AssistantPage : UserControl
{
    public AssistantPage()
    {
        InitializeComponent();
    }

    /// <summary>A password box cannot be bound, so each change is copied into the view model.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SetupViewModel vm)
        {
            vm.Password = PasswordBox.Password;
            vm.Confirm = ConfirmBox.Password;
        }
    }
}
