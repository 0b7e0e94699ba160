/*
 * Shows the incidents page bound to the view model passed to its constructor.
 */
using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class IncidentsPage : Page
{
    public IncidentsPage(IncidentsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
