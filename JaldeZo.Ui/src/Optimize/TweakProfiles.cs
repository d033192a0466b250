namespace JaldeZo.Ui.Optimize;

/// <summary>
/// Paquetes nombrados de ajustes para la barra «Perfiles rápidos».
///
/// Un paquete no es una sección nueva sobre los catálogos actuales: es un simple
/// subconjunto de ajustes existentes (por su Id) al que se le aplica la misma
/// lógica de un clic que a los demás. Los textos usan verbo de acción + beneficio,
/// sin jerga.
/// </summary>
public static class TweakProfiles
{
    // — Ids de los paquetes ——————————————————————————————————————————
    public const string PrivacyId = "privacidad";
    /// <summary>
    /// These Ids are the keys the quick-profiles bar uses to tell the bundles apart, so changing a
    /// value breaks anything that stored or compares the old Id. Each bundle is only a list of
    /// existing tweak Ids from the current catalogs, so a renamed or removed catalog Id has to be
    /// changed here too. A bundle never adds tweaks of its own. Bundles may overlap.
    /// "tasks.disable-ceip", "tasks.disable-feedback-siuf" and "privacy.disable-start-suggestions"
    /// are in both Privacy and Light performance, so selecting both bundles reaches the same tweak
    /// twice. The one-click logic that applies bundles has to put up with that repetition. The
    /// order of the entries in All is the order the bar shows them in.
    /// </summary>
    public const string ExplorerComfortId = "comodidad-explorador";
    /// <summary>
    /// Light performance should list only tweaks rated Safe, because its description promises "Solo
    /// ajustes Seguros". A tweak added here should keep that risk rating.
    /// </summary>
    public const string LightPerformanceId = "rendimiento-ligero";

    /// <summary>Los tres paquetes, en el orden en que se muestran en la barra.</summary>
    public static IReadOnlyList<TweakProfile> All { get; } = new[]
    {
        // Privacidad: privacy.* (catálogo Privacidad) + tasks.* (catálogo Tareas).
        new TweakProfile(
            PrivacyId,
            "Privacidad",
            "Reduce el rastreo y las sugerencias de Windows: publicidad, historial de actividad, búsqueda en la nube y envío de datos de uso.",
            new[]
            {
                // catálogo Privacidad
                "privacy.disable-advertising-id",
                "privacy.disable-tailored-experiences",
                "privacy.disable-start-suggestions",
                "privacy.disable-lock-screen-tips",
                "privacy.disable-silent-app-installs",
                "privacy.disable-welcome-experience",
                "privacy.disable-web-search-in-start",
                "privacy.disable-search-highlights",
                "privacy.disable-feedback-prompts",
                "privacy.disable-language-list-websites",
                "privacy.disable-app-launch-tracking",
                "privacy.disable-typing-personalization",
                "privacy.disable-lockscreen-app-notifications",
                "privacy.search-cloud-content-off",
                "privacy.search-device-history-off",
                "privacy.disable-activity-history",
                // catálogo Tareas (tareas de telemetría / retroalimentación)
                "tasks.disable-ceip",
                "tasks.disable-feedback-siuf"
            }),

        new TweakProfile(
            ExplorerComfortId,
            "Comodidad del Explorador",
            "Muestra extensiones y rutas completas, abre el Explorador en Este equipo y quita sugerencias y avisos del escritorio.",
            new[]
            {
                // catálogo Explorador
                "explorer.show-file-extensions",
                "explorer.show-hidden-files",
                "explorer.open-to-this-pc",
                "explorer.show-full-path-in-title",
                "explorer.show-this-pc-icon",
                "explorer.file-operation-details",
                "explorer.selection-checkboxes",
                "explorer.nav-pane-expand-to-current",
                "explorer.disable-autoplay",
                "explorer.disable-aero-shake",
                "explorer.disable-snap-assist-suggestions",
                "explorer.disable-settings-suggestions",
                "explorer.disable-sync-provider-notifications",
                "explorer.disable-welcome-after-updates",
                "explorer.hide-task-view-button",
                "explorer.hide-taskbar-search-box",
                "explorer.show-seconds-in-clock",
                "explorer.no-network-folder-autosearch"
            }),

        new TweakProfile(
            LightPerformanceId,
            "Rendimiento ligero",
            "Solo ajustes Seguros: menos efectos visuales y menos tareas en segundo plano. En equipos modernos el efecto es pequeño.",
            new[]
            {
                // catálogo Explorador (animaciones / efectos visuales)
                "explorer.disable-taskbar-animations",
                "explorer.disable-selection-and-label-effects",
                "explorer.drag-window-outline-only",
                "explorer.disable-transparency",
                // servicios y tareas de segundo plano
                "services.delivery-optimization-manual",
                "network.delivery-optimization-http-only",
                "tasks.disable-ceip",
                "tasks.disable-error-reporting-queue",
                "tasks.disable-feedback-siuf",
                "privacy.disable-start-suggestions"
            })
    };
}
