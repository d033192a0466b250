/*
 * Builds the catalog entries that switch off a set of Windows scheduled tasks, where each entry
 * turns one or more task paths into disable operations. A private factory takes an id, category,
 * texts, task paths and search terms and fills in the fields that every entry shares: immediate
 * effect, machine-wide requirements, one common source, and one ScheduledTaskStateOperation per
 * path with enabled set to false. The static All list calls that factory once per entry. Each
 * entry's risk level therefore depends only on whether it supplies a what-can-break text.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Tareas programadas de telemetría o de tareas de fondo poco útiles. Todas se deshabilitan
/// con <see cref="ScheduledTaskStateOperation"/>.
/// </summary>
/// <remarks>
/// <c>MapsUpdateTask</c> y <c>MapsToastTask</c> comparten módulo (Mapas), por eso van en un mismo cambio.
/// </remarks>
public static class TaskTweaks
{
    /// <summary>
    /// Source reference that the factory attaches to every entry in this class. The two literals
    /// are joined at compile time into one constant, so every entry points to the same page.
    /// </summary>
    private const string TasksSource =
        "https://learn.microsoft.com/windows/privacy/" +
        "manage-connections-from-windows-operating-system-components-to-microsoft-services";

    /// <summary>
    /// Risk is derived from the optional whatCanBreak text rather than passed in: null gives
    /// TweakRisk.Safe, any text gives TweakRisk.Low, and the text itself is stored unchanged. For
    /// example, tasks.disable-ceip passes no such text and three CEIP paths, so it becomes a Safe
    /// entry with three disable operations. tasks.disable-maps-updates passes a text and two Maps
    /// paths, so it becomes a Low entry with two operations. Operations follow the order of
    /// taskPaths, and an empty array would give an entry with no operations.
    /// </summary>
    private static TweakDefinition Make(
        string id, TweakCategory category, string title, string description,
        string[] taskPaths, string[] terms, string? whatCanBreak = null) => new()
    {
        Id = id,
        Category = category,
        Title = title,
        Description = description,
        Risk = whatCanBreak is null ? TweakRisk.Safe : TweakRisk.Low,
        Effect = TweakEffect.Immediate,
        WhatCanBreak = whatCanBreak,
        Requirements = CatalogBuilders.MachineWide(),
        Operations = CatalogBuilders.Ops([.. taskPaths.Select(p => (TweakOperation)new ScheduledTaskStateOperation(p, enabled: false))]),
        Sources = CatalogBuilders.Src(TasksSource),
        SearchTerms = CatalogBuilders.Terms(terms)
    };

    /// <summary>Ajustes que deshabilitan tareas programadas.</summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        Make("tasks.disable-ceip", TweakCategory.Privacy,
            "Desactivar las tareas del Programa para la mejora de la experiencia (CEIP)",
            "Deshabilita las tareas Consolidator, UsbCeip y KernelCeipTask, que recopilan y envían " +
            "datos de uso del sistema y de dispositivos USB a Microsoft. Windows funciona igual sin ellas.",
            [
                @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
                @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
                @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeipTask"
            ],
            ["ceip", "telemetría", "experiencia de usuario", "consolidator", "usbceip", "datos de uso"]),

        // El impacto real del appraiser es procesador y disco durante el escaneo, no arranque:
        // se dice así para no sobrevender un cambio de rendimiento que no es perceptible.
        Make("tasks.disable-compat-appraiser", TweakCategory.Background,
            "Desactivar el evaluador de compatibilidad (Appraiser)",
            "Deshabilita la tarea que escanea programas y controladores para informar a Microsoft " +
            "sobre compatibilidad. Suele usar disco y procesador en segundo plano.",
            [@"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser"],
            ["appraiser", "compatibilidad", "compattelrunner", "telemetría", "segundo plano"],
            "El diagnóstico de compatibilidad previo a las actualizaciones de características " +
            "puede ser menos preciso y avisar menos de programas incompatibles."),

        // ProgramDataUpdater recoge datos de programas instalados para el sistema de
        // compatibilidad; StartupAppTask analiza las aplicaciones de inicio. Ninguna de las dos
        // tiene efecto en el arranque, solo en diagnóstico y sugerencias.
        Make("tasks.disable-program-data-updater", TweakCategory.Background,
            "Desactivar la actualización de datos de programas y el análisis de inicio",
            "Deshabilita ProgramDataUpdater y StartupAppTask, que recolectan información de programas " +
            "instalados y de aplicaciones de inicio para el sistema de compatibilidad.",
            [
                @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
                @"\Microsoft\Windows\Application Experience\StartupAppTask"
            ],
            ["programdataupdater", "startupapptask", "application experience", "compatibilidad", "inicio"],
            "Windows tendrá menos datos para avisar de programas con problemas de compatibilidad " +
            "y para sugerencias sobre apps de inicio."),

        Make("tasks.disable-feedback-siuf", TweakCategory.Privacy,
            "Desactivar las tareas de comentarios de Windows (Siuf)",
            "Deshabilita DmClient y DmClientOnScenarioDownload, que preparan y envían datos de " +
            "comentarios y escenarios de telemetría a Microsoft. No afecta a Windows Update.",
            [
                @"\Microsoft\Windows\Feedback\Siuf\DmClient",
                @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload"
            ],
            ["comentarios", "feedback", "siuf", "dmclient", "telemetría"]),

        Make("tasks.disable-maps-updates", TweakCategory.Background,
            "Desactivar las tareas de mapas sin conexión",
            "Deshabilita MapsUpdateTask y MapsToastTask: la descarga automática de actualizaciones " +
            "de mapas sin conexión y sus avisos. Solo importa si usas la app Mapas con mapas descargados.",
            [
                @"\Microsoft\Windows\Maps\MapsUpdateTask",
                @"\Microsoft\Windows\Maps\MapsToastTask"
            ],
            ["mapas", "mapsupdatetask", "mapas sin conexión", "descargas", "segundo plano"],
            "Los mapas descargados de la app Mapas dejan de actualizarse solos."),

        Make("tasks.disable-disk-diagnostic-data", TweakCategory.Privacy,
            "Desactivar el envío de datos de diagnóstico de disco",
            "Deshabilita el recolector de datos de diagnóstico de disco, que envía a Microsoft " +
            "información de estado de los discos. No impide ver el estado SMART con otras herramientas.",
            [@"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector"],
            ["diagnóstico de disco", "diskdiagnostic", "smart", "telemetría", "disco"]),

        Make("tasks.disable-autochk-proxy", TweakCategory.Privacy,
            "Desactivar la tarea Autochk Proxy",
            "Deshabilita la tarea que recoge datos de la comprobación de disco (autochk) para el " +
            "programa de mejora de la experiencia. No impide que Windows revise el disco al arrancar.",
            [@"\Microsoft\Windows\Autochk\Proxy"],
            ["autochk", "proxy", "comprobación de disco", "telemetría", "chkdsk"]),

        Make("tasks.disable-error-reporting-queue", TweakCategory.Privacy,
            "Desactivar el envío en cola de informes de errores",
            "Deshabilita la tarea que envía a Microsoft los informes de errores pendientes. Los " +
            "informes se acumulan solo en el equipo si el servicio de informes sigue activo.",
            [@"\Microsoft\Windows\Windows Error Reporting\QueueReporting"],
            ["informe de errores", "windows error reporting", "queuereporting", "fallos", "telemetría"]),

        Make("tasks.disable-xbox-gamesave", TweakCategory.Background,
            "Desactivar la tarea de guardado en la nube de Xbox (XblGameSave)",
            "Deshabilita la tarea que sincroniza partidas guardadas de juegos de Xbox y de la " +
            "Microsoft Store. Solo existe en equipos con los componentes de Xbox; si no está, " +
            "aparece como no aplicable.",
            [@"\Microsoft\XblGameSave\XblGameSaveTask"],
            ["xbox", "xblgamesave", "partidas guardadas", "nube", "juegos"],
            "Las partidas guardadas de juegos con sincronización de Xbox no se subirán ni descargarán solas.")
    ];
}
