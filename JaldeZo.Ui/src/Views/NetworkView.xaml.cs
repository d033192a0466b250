using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Network optimization and Latency Test view.</summary>
public partial class NetworkView : UserControl
{
    /// <summary>Initializes Network UI.</summary>
    public NetworkView() => InitializeComponent();
}
