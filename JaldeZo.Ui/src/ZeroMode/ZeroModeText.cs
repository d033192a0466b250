/*
 * Holds the Spanish wording for Modo Cero as constants and maps categories and stages to display
 * labels, icon resource keys and status text. Every member is a static lookup with no shared
 * state. Each switch ends in a fallback, so an enum value it does not list still yields text.
 */
namespace JaldeZo.Ui.ZeroMode;

/// <summary>Single source of the Modo Cero wording: every label and message is in one
/// place so the copy can be reviewed (and localized) without hunting through views.</summary>
public static class ZeroModeText
{
    /// <summary>Always visible while the mode is open.</summary>
    public const string SaveWorkWarning = "Guarda tu trabajo: los programas pueden pedirte guardar y lo que no guardes se perderá.";

    /// <summary>Shown before the first display close pass.</summary>
    public const string CloseConfirmation = "Guarda tu trabajo antes de continuar. Se les pedirá cerrar a las apps en «Cerrar», como si pulsaras la X; algunas te preguntarán si quieres guardar. Las que están en «Mantener abierta» no se tocan. ¿Quieres continuar?";

    /// <summary>Shown before a forced close attempt.</summary>
    public const string ForceConfirmation = "Forzar el cierre termina los programas de inmediato: se perderá lo que no hayas guardado y no podrán despedirse ni cerrar sus archivos. Solo se forzarán los que marcaste. ¿Estás seguro?";

    public const string WaitingForYouHint = "Estas aplicaciones están esperando tu respuesta o ignoraron la petición de cerrar.";

    public const int CountdownSeconds = 5;

    /// <summary>
    /// Any category not listed gets the generic "Programa" label.
    /// </summary>
    public static string CategoryLabel(ZeroModeCategory category) => category switch
    {
        ZeroModeCategory.WindowsCritical => "Windows",
        ZeroModeCategory.Security => "Seguridad",
        ZeroModeCategory.VpnRemote => "VPN o acceso remoto",
        ZeroModeCategory.GameLauncher => "Lanzador de juegos",
        ZeroModeCategory.GameRunning => "Juego en ejecución",
        ZeroModeCategory.CloudSync => "Nube",
        ZeroModeCategory.InstallerUpdater => "Instalación o copia de seguridad",
        ZeroModeCategory.Own => "JaldeZo",
        ZeroModeCategory.PlatformComponent => "Componente del sistema",
        _ => "Programa",
    };

    /// <summary>
    /// Both game categories share the gamepad icon, and unlisted categories get Icon.Monitor.
    /// </summary>
    public static string CategoryIconKey(ZeroModeCategory category) => category switch
    {
        ZeroModeCategory.WindowsCritical => "Icon.Shield",
        ZeroModeCategory.Security => "Icon.ShieldCheck",
        ZeroModeCategory.VpnRemote => "Icon.Lock",
        ZeroModeCategory.GameLauncher or ZeroModeCategory.GameRunning => "Icon.Gamepad2",
        ZeroModeCategory.CloudSync => "Icon.Globe",
        ZeroModeCategory.InstallerUpdater => "Icon.Download",
        ZeroModeCategory.Own => "Icon.Home",
        ZeroModeCategory.PlatformComponent => "Icon.Cpu",
        _ => "Icon.Monitor",
    };

    /// <summary>
    /// Reviewing is the scanning state and Review is the choosing state; any stage not listed gets
    /// the report text.
    /// </summary>
    public static string StageText(ZeroModeStage stage) => stage switch
    {
        ZeroModeStage.Idle => "Revisa qué apps hay abiertas antes de cerrar nada.",
        ZeroModeStage.Reviewing => "Buscando apps abiertas...",
        ZeroModeStage.Review => "Elige qué apps cerrar y cuáles mantener abiertas. No se cierra nada hasta que confirmes.",
        ZeroModeStage.Closing => "Pidiendo a las apps que cierren...",
        ZeroModeStage.ForceDecision => "Algunas apps siguen abiertas. Tú decides si forzar su cierre.",
        ZeroModeStage.Forcing => "Forzando el cierre de lo que elegiste...",
        _ => "Informe del Modo Cero.",
    };

    /// <summary>
    /// Below 1 GiB, integer division truncates to whole megabytes, so 524,287,999 bytes shows as
    /// "499 MB". From 1 GiB up it shows one decimal, so 1,610,612,736 bytes shows as 1.5 GB, with
    /// the decimal separator taken from the current culture.
    /// </summary>
    public static string MemoryText(long bytes)
        => bytes < 1024L * 1024 * 1024 ? $"{bytes / (1024 * 1024)} MB" : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
