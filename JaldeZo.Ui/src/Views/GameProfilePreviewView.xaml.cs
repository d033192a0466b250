using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Specialized view for Game Profile Tab focused on active logs and anomalies.</summary>
public partial class GameProfilePreviewView : UserControl
{
    /// <summary>Initializes Game Profile Preview UI.</summary>
    public GameProfilePreviewView()
    {
        // Builds the XAML content; no data is loaded here.
        InitializeComponent();
    }
}
