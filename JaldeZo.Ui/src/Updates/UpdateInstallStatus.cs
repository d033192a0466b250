namespace JaldeZo.Ui.Updates;

/// <summary>Resultado de descargar e instalar una actualización.</summary>
public enum UpdateInstallStatus
{
    Applied,
    Cancelled,
    Failed,
}
