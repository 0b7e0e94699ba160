/*
 * WPF user control whose code-behind only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace BellaNo.Desktop.Views;

public partial class ImportProductsView : UserControl
{
    public ImportProductsView()
    {
        InitializeComponent();
    }
}
