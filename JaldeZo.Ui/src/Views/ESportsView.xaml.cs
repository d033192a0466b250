using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>E-sports view with a game log console.</summary>
public partial class ESportsView : UserControl
{
    /// <summary>Initializes ESports UI.</summary>
    public ESportsView() => InitializeComponent();

    /// <summary>
    /// Auto-scroll the log panel to the latest tail entry so the user always sees
    /// the most recent progress without manually scrolling.
    /// </summary>
    private void TxtGameLogs_TextChanged(object sender, TextChangedEventArgs e) =>
        TxtGameLogs.ScrollToEnd();
}
