namespace JaldeZo.Ui.ZeroMode;

/// <summary>Clase de un proceso en el Modo Cierre Cero, según <see cref="ProcessClassifier"/>.</summary>
public enum ZeroModeCategory
{
    /// <summary>Programa de usuario: se puede cerrar.</summary>
    UserProgram,
    /// <summary>JaldeZo misma.</summary>
    Own,
    /// <summary>Proceso crítico o componente de Windows.</summary>
    WindowsCritical,
    /// <summary>Instalación, actualización o copia de seguridad en curso.</summary>
    InstallerUpdater,
    /// <summary>Seguridad de Windows o antivirus.</summary>
    Security,
    /// <summary>Antitrampas de un juego.</summary>
    AntiCheat,
    /// <summary>VPN o acceso remoto.</summary>
    VpnRemote,
    /// <summary>Lanzador de juegos.</summary>
    GameLauncher,
    /// <summary>Juego en ejecución.</summary>
    GameRunning,
    /// <summary>Componente de Microsoft, de la gráfica o de un periférico.</summary>
    PlatformComponent,
    /// <summary>Cliente de sincronización en la nube.</summary>
    CloudSync,
}
