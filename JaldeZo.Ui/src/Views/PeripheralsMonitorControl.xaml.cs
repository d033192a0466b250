using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Auxiliary system hardware monitoring control (GPU, Memory, Disk).</summary>
public partial class PeripheralsMonitorControl : UserControl
{
    /// <summary>Initializes Peripherals Monitor UI.</summary>
    public PeripheralsMonitorControl() => InitializeComponent();
}
