using System.Windows.Controls;

namespace JaldeZo.Ui.Views;

/// <summary>Reusable Optimize-area tray that lists applied tweaks.</summary>
public partial class AppliedTweaksPanel : UserControl
{
    /// <summary>Initializes the WPF control without loading or applying catalog data.</summary>
    public AppliedTweaksPanel() => InitializeComponent();
}
