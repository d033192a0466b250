using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Safe boost dashboard: memory, disk activity, and network discovery.</summary>
public partial class BoostView : UserControl
{
    /// <summary>Initializes Boost UI.</summary>
    public BoostView() => InitializeComponent();
}
