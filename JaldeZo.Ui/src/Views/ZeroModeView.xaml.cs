/*
 * Code-behind for a WPF user control whose constructor loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

public partial class ZeroModeView : UserControl
{
    public ZeroModeView()
    {
        InitializeComponent();
    }
}
