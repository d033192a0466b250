namespace JaldeZo.Ui.Platform;

/// <summary>Permisos de administrador del proceso.</summary>
public interface IElevationService
{
    /// <summary>El proceso corre como administrador.</summary>
    bool IsElevated { get; }

    /// <summary>Reinicia JaldeZo como administrador y cierra esta copia si el usuario lo acepta.</summary>
    void RestartAsAdmin();
}
