namespace JaldeZo.Ui.Uninstall;

/// <summary>Desenlace de una desinstalación quirúrgica.</summary>
public enum UninstallPurgeStatus
{
    /// <summary>Desinstalada y residuos seleccionados enviados a cuarentena.</summary>
    LeftoversCleaned,
    /// <summary>Desinstalada sin residuos que purgar.</summary>
    NoLeftoversFound,
    /// <summary>El desinstalador oficial (o la red de seguridad) falló; no se purgó nada.</summary>
    UninstallFailed,
    /// <summary>La persona cerró la revisión de residuos sin confirmar.</summary>
    SelectionCancelled,
    /// <summary>La purga de residuos falló o quedó a medias.</summary>
    PurgeFailed,
}
