/*
 * Loads its XAML, then pre-checks the payment-method radio button matching the current selection.
 */
using System.Windows;
using System.Windows.Controls;

namespace BellaNo.Desktop.Views;

public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Leaves other buttons untouched, and does nothing when the data context isn't a
    /// PaymentViewModel.
    /// </summary>
    private void MethodLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && DataContext is ViewModels.PaymentViewModel vm &&
            rb.DataContext == vm.SelectedMethod)
        {
            rb.IsChecked = true;
        }
    }
}
