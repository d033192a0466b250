/*
 * Code-behind for a WPF user control that keeps its lasso log text box scrolled to the newest
 * text.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

public partial class PowerView : UserControl
{
    public PowerView()
    {
        InitializeComponent();
    }

    private void TxtLassoLog_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtLassoLog.ScrollToEnd();
    }
}
