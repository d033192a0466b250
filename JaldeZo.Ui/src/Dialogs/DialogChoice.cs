namespace JaldeZo.Ui.Dialogs;

/// <summary>Respuesta a una pregunta de tres botones.</summary>
public enum DialogChoice
{
    Yes,
    No,
    Cancel,
}
