using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Driver optimization view.</summary>
public partial class DriversView : UserControl
{
    /// <summary>Initializes Drivers UI.</summary>
    public DriversView() => InitializeComponent();
}
