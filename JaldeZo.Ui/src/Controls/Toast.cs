/*
 * Toast is a lookless WPF control that holds a title, a message, a severity and an open flag as
 * dependency properties, so its template and bindings can style and drive it.
 */
using System.Windows;
using System.Windows.Controls;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.Controls;

/// <summary>Banda flotante de confirmación de acciones volátiles.</summary>
public class Toast : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(Toast),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message),
        typeof(string),
        typeof(Toast),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity),
        typeof(StatusSeverity),
        typeof(Toast),
        new PropertyMetadata(StatusSeverity.Neutral));

    /// <summary>
    /// IsOpen binds two-way by default, so a binding that omits Mode still writes a close made from
    /// the control back to its source.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen),
        typeof(bool),
        typeof(Toast),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Points the default style key at Toast so WPF looks up this type's own theme style and
    /// template rather than Control's.
    /// </summary>
    static Toast() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Toast), new FrameworkPropertyMetadata(typeof(Toast)));

    /// <summary>
    /// Each wrapper only forwards to GetValue/SetValue, because bindings and styles set the
    /// property directly and skip these accessors.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public StatusSeverity Severity
    {
        get => (StatusSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }
}
