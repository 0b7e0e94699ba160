using System.Windows.Controls;

namespace BellaNo.Desktop.Views;

public partial class UsersPage : UserControl
{
    /// <summary>
    /// The data context is the <see cref="ViewModels.EmployeesViewModel"/> shown by its template.
    /// </summary>
    public UsersPage()
    {
        InitializeComponent();
    }
}
