/*
 * Defines four cloud and search entries, written out in full rather than through a factory. Two of
 * them write DWORD policies under the LocalMachine hive, so they need admin rights and have their
 * effect set to RequiresLogoff. The other two write DWORD 0 to per-user SearchSettings values,
 * through UserOnly() with no reboot and with immediate effect. Only the two machine-wide entries
 * fill in ForWhom and HowToUndo. The two search entries leave Risk at whatever default
 * TweakDefinition gives.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Ajustes de nube y búsqueda: OneDrive entero, sincronización de ajustes y búsqueda en equipo.</summary>
public static class CloudAndSearchTweaks
{
    /// <summary>
    /// This is a relative path that UserDword places under CurrentUser. It is shared by both search
    /// entries: cloud search writes two values here and device history writes one.
    /// </summary>
    private const string SearchSettings =
        @"Software\Microsoft\Windows\CurrentVersion\SearchSettings";
    /// <summary>
    /// MachineDword places this under LocalMachine. The settings-sync entry writes two values here,
    /// DisableSettingSync = 2 and DisableSettingSyncUserOverride = 1, which is why its undo text
    /// speaks of two policies.
    /// </summary>
    private const string SettingSyncPolicy =
        @"SOFTWARE\Policies\Microsoft\Windows\SettingSync";
    /// <summary>
    /// Each source constant is passed alone to Src. Because the array is not empty, the
    /// PrivacySource fallback is never used in this file.
    /// </summary>
    private const string OneDriveSource =
        "https://learn.microsoft.com/sharepoint/use-group-policy";
    private const string SyncSource =
        "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-experience";
    private const string SearchSource =
        "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-search";

    /// <summary>
    /// Entries set their Requirements differently. The OneDrive entry builds TweakRequirements
    /// directly with both RequiresAdmin and RequiresReboot true. Settings sync sets only
    /// RequiresAdmin, so RequiresReboot keeps its default. Both search entries use UserOnly(),
    /// which sets both flags to false.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        new()
        {
            // This entry has a single operation: DisableFileSyncNGSC = 1 under the OneDrive policy
            // key in LocalMachine. Because it affects every user of the machine, it carries the
            // admin and reboot requirements and a logoff effect.
            Id = "background.onedrive-disable-sync",
            Category = TweakCategory.Background,
            Title = "Desactivar la sincronización de OneDrive",
            Description = "Impide que OneDrive sincronice archivos en este equipo y lo oculta del Explorador. "
                + "Sirve si no usas OneDrive y no quieres que arranque ni consuma red o disco.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.RequiresLogoff,
            WhatCanBreak = "OneDrive deja de subir y bajar archivos: lo que tengas solo en la nube y no esté "
                + "descargado en el equipo no se podrá abrir, y los cambios nuevos no se respaldan. Windows puede "
                + "mostrar «Algunos ajustes los administra tu organización». Antes de aplicarlo, confirma que tus "
                + "archivos importantes están copiados en el disco.",
            ForWhom = "Quien no usa OneDrive y guarda sus archivos en el disco local.",
            HowToUndo = "Usa el botón de deshacer: la directiva se quita y OneDrive vuelve a sincronizar.",
            Requirements = new TweakRequirements { RequiresAdmin = true, RequiresReboot = true },
            Operations = CatalogBuilders.Ops(CatalogBuilders.MachineDword(
                @"SOFTWARE\Policies\Microsoft\Windows\OneDrive", "DisableFileSyncNGSC", 1)),
            Sources = CatalogBuilders.Src(OneDriveSource),
            SearchTerms = CatalogBuilders.Terms("onedrive", "nube", "sincronización", "directiva", "archivos")
        },

        new()
        {
            Id = "privacy.settings-sync-off",
            Category = TweakCategory.Privacy,
            Title = "No sincronizar la configuración con tu cuenta de Microsoft",
            Description = "Windows deja de subir a la nube y de bajar desde ella tus temas, contraseñas de Wi-Fi, "
                + "idioma y otras preferencias. Cada equipo conserva solo su propia configuración.",
            Risk = TweakRisk.Low,
            Effect = TweakEffect.RequiresLogoff,
            WhatCanBreak = "Al cambiar de equipo o reinstalar Windows ya no se restaura tu configuración desde la "
                + "cuenta. Configuración muestra los ajustes de sincronización bloqueados con el aviso «Algunos "
                + "ajustes los administra tu organización».",
            ForWhom = "Quien no quiere que su configuración viaje a la nube de Microsoft.",
            HowToUndo = "Usa el botón de deshacer: se quitan las dos directivas y la sincronización vuelve a depender de tu cuenta.",
            Requirements = new TweakRequirements { RequiresAdmin = true },
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.MachineDword(SettingSyncPolicy, "DisableSettingSync", 2),
                CatalogBuilders.MachineDword(SettingSyncPolicy, "DisableSettingSyncUserOverride", 1)),
            Sources = CatalogBuilders.Src(SyncSource),
            SearchTerms = CatalogBuilders.Terms(
                "sincronizar configuración", "cuenta microsoft", "nube", "temas", "contraseñas wifi", "directiva")
        },

        new()
        {
            Id = "privacy.search-cloud-content-off",
            Category = TweakCategory.Privacy,
            Title = "Buscar solo en el equipo, sin contenido de tu cuenta en la nube",
            Description = "La búsqueda de Windows deja de consultar el contenido de tu cuenta Microsoft y de tu "
                + "cuenta de trabajo o escuela. Los resultados locales no cambian.",
            Effect = TweakEffect.Immediate,
            Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(SearchSettings, "IsMSACloudSearchEnabled", 0),
                CatalogBuilders.UserDword(SearchSettings, "IsAADCloudSearchEnabled", 0)),
            Sources = CatalogBuilders.Src(SearchSource),
            SearchTerms = CatalogBuilders.Terms(
                "búsqueda", "cuenta microsoft", "nube", "cuenta de trabajo", "privacidad")
        },

        new()
        {
            Id = "privacy.search-device-history-off",
            Category = TweakCategory.Privacy,
            Title = "No guardar el historial de búsqueda de este equipo",
            Description = "Windows deja de recordar lo que buscas en el cuadro de búsqueda para sugerirlo después. "
                + "El historial que ya existe se borra desde Configuración.",
            Effect = TweakEffect.Immediate,
            Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(SearchSettings, "IsDeviceSearchHistoryEnabled", 0)),
            Sources = CatalogBuilders.Src(SearchSource),
            SearchTerms = CatalogBuilders.Terms(
                "historial de búsqueda", "búsqueda", "privacidad", "sugerencias")
        }
    };
}
