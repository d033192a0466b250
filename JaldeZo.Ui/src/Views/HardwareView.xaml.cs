using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Hardware details view; report refresh handled by shared context state.</summary>
public partial class HardwareView : UserControl
{
    /// <summary>Initializes Hardware UI.</summary>
    public HardwareView() => InitializeComponent();
}
