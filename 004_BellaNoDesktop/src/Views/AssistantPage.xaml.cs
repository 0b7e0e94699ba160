using System.Windows.Controls;
using BellaNo.Desktop.ViewModels;

namespace BellaNo.Desktop.Views;

public partial class AssistantPage : Page
{
    /// <summary>
    /// The view model is injected by the container; the data context is set before the markup
    /// loads, so bindings resolve on first pass.
    /// </summary>
    public AssistantPage(AssistantViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
