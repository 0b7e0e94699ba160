using System.Windows.Controls;

namespace BellaNo.Desktop.Views;

public partial class SuppliersPage : UserControl
{
    /// <summary>
    /// The data context is the <see cref="ViewModels.SuppliersViewModel"/> shown by its template.
    /// </summary>
    public SuppliersPage()
    {
        InitializeComponent();
    }
}
