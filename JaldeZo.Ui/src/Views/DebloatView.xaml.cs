using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Category view for apps and Copilot entries, including Restore labels and shared risk.</summary>
public partial class DebloatView : UserControl
{
    /// <summary>Initializes Debloat UI.</summary>
    public DebloatView() => InitializeComponent();
}
