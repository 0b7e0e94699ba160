using System.Windows;
using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class UserEditorView : UserControl
{
    public UserEditorView()
    {
        InitializeComponent();
    }

    /// <summary>A password box cannot be bound, so each change is copied into the view model.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserEditorViewModel vm) vm.Password = PasswordBox.Password;
    }
}
