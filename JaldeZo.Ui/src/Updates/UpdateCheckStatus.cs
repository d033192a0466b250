namespace JaldeZo.Ui.Updates;

/// <summary>Resultado de comprobar actualizaciones.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    CouldNotCheck,
}
