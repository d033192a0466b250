/*
 * Forwards mouse moves over the test border to the peripherals view model as integer coordinates;
 * moves are ignored when the data context is any other type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JaldeZo.Ui.Views;

/// <summary>High-precision mouse polling report and test control.</summary>
public partial class PeripheralsPollingControl : UserControl
{
    /// <summary>Initializes Peripherals Polling UI.</summary>
    public PeripheralsPollingControl() => InitializeComponent();

    private void BorderMouseTest_MouseMove(object sender, MouseEventArgs e)
    {
        if (DataContext is ViewModels.PeripheralsViewModel vm)
        {
            // Coordinates are relative to the border's top-left corner, not the window.
            var pos = e.GetPosition(BorderMouseTest);
            // The casts truncate toward zero, so 12.7 becomes 12.
            vm.NotifyPointerMoved((int)pos.X, (int)pos.Y);
        }
    }
}
