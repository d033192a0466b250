using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Cleanup category view backed by shared preview/apply logic.</summary>
public partial class CleanerView : UserControl
{
    /// <summary>Initializes Cleaner UI.</summary>
    public CleanerView() => InitializeComponent();
}
