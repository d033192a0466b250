using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>System health and navigation overview; loads data once per shared context.</summary>
public partial class DashboardView : UserControl
{
    /// <summary>Initializes Dashboard UI.</summary>
    public DashboardView() => InitializeComponent();
}
