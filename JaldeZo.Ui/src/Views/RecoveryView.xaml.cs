/*
 * Code-behind for a WPF user control that keeps its recovery log text box scrolled to the end as
 * text arrives.
 */
using System.Windows;
using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

public partial class RecoveryView : UserControl
{
    public RecoveryView()
    {
        InitializeComponent();
    }

    private void TxtRecoveryLogs_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtRecoveryLogs.ScrollToEnd();
    }
}
