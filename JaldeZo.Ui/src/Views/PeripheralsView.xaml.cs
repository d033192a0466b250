using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Peripheral polling guidance and Desktop mouse-polling UX view.</summary>
public partial class PeripheralsView : UserControl
{
    /// <summary>Initializes Peripherals UI.</summary>
    public PeripheralsView() => InitializeComponent();
}
