/*
 * Shows each IUserDialogs request as a blocking WPF MessageBox with matching buttons and icon.
 * Info, Warning and Error return nothing.
 */
using System.Windows;

namespace JaldeZo.Ui.Dialogs;

/// <summary>
/// Diálogos modales WPF: <see cref="MessageBox"/>.
/// </summary>
public sealed class WpfUserDialogs : IUserDialogs
{
    public bool Confirm(string title, string message)
    {
        // No is the default button, so pressing Enter does not confirm. Any result other than Yes
        // counts as false.
        var result = MessageBox.Show(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        return result == MessageBoxResult.Yes;
    }

    public void Info(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Warning(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public void Error(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Replaces the interface's default, which can return only Yes or No through Confirm, with a
    /// real three-button dialog.
    /// </summary>
    public DialogChoice AskYesNoCancel(string title, string message)
    {
        // Cancel es el botón por defecto: Enter elige la opción de no actuar.
        var result = MessageBox.Show(
            message,
            title,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Cancel);

        // Yes and No map directly; every other result becomes Cancel.
        return result switch
        {
            MessageBoxResult.Yes => DialogChoice.Yes,
            MessageBoxResult.No => DialogChoice.No,
            _ => DialogChoice.Cancel,
        };
    }
}
