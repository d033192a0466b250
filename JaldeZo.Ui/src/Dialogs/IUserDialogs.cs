namespace JaldeZo.Ui.Dialogs;

/// <summary>
/// Abstracción de diálogos de usuario, para que los ViewModels no dependan de
/// la UI y sean testeables.
/// </summary>
public interface IUserDialogs
{
    bool Confirm(string title, string message);

    void Info(string title, string message);

    void Warning(string title, string message);

    void Error(string title, string message);

    /// <summary>
    /// The default maps Confirm to Yes or No and never returns Cancel. Implementations that can
    /// offer a third button override it.
    /// </summary>
    DialogChoice AskYesNoCancel(string title, string message)
    {
        return Confirm(title, message) ? DialogChoice.Yes : DialogChoice.No;
    }
}
