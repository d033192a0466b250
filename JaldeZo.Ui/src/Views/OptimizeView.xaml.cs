using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JaldeZo.Ui.Views;

/// <summary>Named projection of <see cref="OptimizeLayoutPolicy"/> for tests and bindings.</summary>
/// <param name="Compact">True when the window is narrower than the two-column threshold.</param>
/// <param name="SideWidth">Column width for the side column in non-Compact layout.</param>
public readonly record struct OptimizeLayout(bool Compact, double SideWidth);

/// <summary>
/// Pure responsive policy for the Optimize page. The UI measures; this file only decides.
/// Non-Compact: the side panel sits in a right column while the list keeps the remaining width.
/// Compact: one scrolling column; the side panel sits under the list; the list fills a dynamic
/// height clamped to 320..640 dip from the viewport.
/// </summary>
public static class OptimizeLayoutPolicy
{
    /// <summary>Window width below which the two-column layout collapses into one Compact column.</summary>
    public const double CompactBelow = 940d;

    /// <summary>Minimum width of the side column so its lists stay readable.</summary>
    public const double MinSideWidth = 340d;

    /// <summary>Maximum width of the side column; the featured grid keeps the remaining space.</summary>
    public const double MaxSideWidth = 460d;

    /// <summary>Fraction of the content width given to the side column in non-Compact layout.</summary>
    public const double SideFraction = 0.32d;

    /// <summary>Side column width before the first measurement arrives.</summary>
    public const double DefaultSideWidth = 420d;

    /// <summary>Resolves the layout for one measured content width.</summary>
    public static OptimizeLayout For(double contentWidth)
    {
        // Zero, negative, NaN or infinite widths arrive before the first real measurement; keep
        // the two-column default instead of collapsing to Compact.
        if (!double.IsFinite(contentWidth) || contentWidth <= 0d)
            return new OptimizeLayout(false, DefaultSideWidth);

        if (contentWidth < CompactBelow)
            return new OptimizeLayout(true, 0d);

        // Example: 1200 * 0.32 = 384 stays as is; 1000 gives 320, raised to 340; 1600 gives 512,
        // capped at 460.
        return new OptimizeLayout(false, Math.Clamp(contentWidth * SideFraction, MinSideWidth, MaxSideWidth));
    }

    /// <summary>Dynamic list height: clamped to 320..640 dip of the viewport.</summary>
    public static double CompactListHeight(double viewHeight)
    {
        if (!double.IsFinite(viewHeight) || viewHeight <= 0d)
            return 480d;

        // Example: a 600 dip view gives 420; 400 gives 280, raised to 320; 1000 gives 700, capped
        // at 640.
        return Math.Clamp(viewHeight * 0.7d, 320d, 640d);
    }
}

/// <summary>Optimize section view: grouped tweaks, active preview, confirmation and global actions.</summary>
public partial class OptimizeView : UserControl
{
    private const double WheelStepPixels = 64d;

    private OptimizeLayout? _layout;

    /// <summary>Initializes the view and subscribes to size changes for the adaptive layout.</summary>
    public OptimizeView()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        SettingsSection.PreviewMouseWheel += OnSettingsPreviewMouseWheel;
    }

    /// <summary>Most recently applied layout; exposed so tests can prove the policy was exercised.</summary>
    internal OptimizeLayout? CurrentLayout => _layout;

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyLayout(ActualWidth, ActualHeight);
    }

    private void ApplyLayout(double width, double height)
    {
        var layout = OptimizeLayoutPolicy.For(width);
        var listHeight = layout.Compact
            ? OptimizeLayoutPolicy.CompactListHeight(height)
            : double.NaN;

        // Skip when nothing changed; in Compact the list height is checked too, because a height
        // change alone leaves the layout record equal.
        if (_layout is { } previous && previous == layout && (!layout.Compact || ListCard.Height == listHeight))
            return;

        _layout = layout;

        var compact = layout.Compact;
        // Only Compact scrolls the whole section; in two columns each list scrolls on its own.
        SettingsSection.VerticalScrollBarVisibility = compact
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

        SideColumn.Width = new GridLength(compact ? 0d : layout.SideWidth);
        Grid.SetColumnSpan(ListCard, compact ? 2 : 1);
        ListCard.Margin = compact
            ? new Thickness(0, 0, 0, 12)
            : new Thickness(0, 0, 12, 0);
        // NaN clears the fixed height so the card sizes to its row again in two-column layout.
        ListCard.Height = listHeight;

        // Compact moves the side panel below the list and spans both columns, since the side
        // column width is zero.
        Grid.SetRow(SidePanel, compact ? 2 : 1);
        Grid.SetColumn(SidePanel, compact ? 0 : 1);
        Grid.SetColumnSpan(SidePanel, compact ? 2 : 1);
    }

    /// <summary>Compact mode has exactly one scrolling surface on the wheel path.</summary>
    private void OnSettingsPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_layout is not { Compact: true } || e.Handled)
            return;

        // Let the inner lists keep wheel input over them so they scroll themselves.
        if (IsInsideScrollingList(e.OriginalSource as DependencyObject))
            return;

        e.Handled = true;
        // Delta is in wheel units; one notch of 120 becomes one line, so one notch moves 64 dip,
        // and upward wheel movement lowers the offset.
        var notches = e.Delta / (double)Mouse.MouseWheelDeltaForOneLine;
        SettingsSection.ScrollToVerticalOffset(SettingsSection.VerticalOffset - (notches * WheelStepPixels));
    }

    private bool IsInsideScrollingList(DependencyObject? source)
    {
        // Walk up from the event source, stopping at the section; reaching it or the root means
        // the wheel was outside both lists.
        for (var node = source; node is not null && !ReferenceEquals(node, SettingsSection); node = ParentOf(node))
        {
            if (ReferenceEquals(node, GroupsList) || ReferenceEquals(node, PreviewList))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Content elements such as text runs are not visuals, so their parent comes from the logical
    /// tree.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
