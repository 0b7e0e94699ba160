using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class SuppliersPage : Page
{
    /// <summary>
    /// The view model is injected; bindings attach once the data context is set.
    /// </summary>
    public SuppliersPage(SuppliersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
