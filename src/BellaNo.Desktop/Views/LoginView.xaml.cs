using System.Windows;
using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // The view model clears its password after each attempt; the box follows.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is LoginViewModel vm)
                vm.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(LoginViewModel.Password) && vm.Password.Length == 0) PasswordBox.Clear(); };
        };
    }

    /// <summary>A password box cannot be bound, so each change is copied into the view model.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm) vm.Password = PasswordBox.Password;
    }
}
