/*
 * The code-behind only loads the XAML server status card and adds no behaviour.
 */
using System.Windows.Controls;

namespace DralaTra.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
