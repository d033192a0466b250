/*
 * Defines a fixed catalog of 14 privacy tweaks, each pairing Spanish user-facing text and search
 * terms with the registry writes that apply it. Twelve entries write DWORD values under the
 * current user's hive and declare UserOnly requirements. Two entries write under the local machine
 * hive, declare MachineWide requirements and set Risk to Low: the activity-history entry writes
 * three DWORDs, and the location entry writes the string "Deny" through a RegistryValueOperation
 * built directly rather than through a CatalogBuilders helper. Only the web-search entry passes
 * true to UserOnly, and its description tells the user to sign out for the change to take effect.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

// La galería de privacidad (es-MX). Casi todos son por usuario, reversibles y sin riesgo;
// el historial de actividades y la ubicación son del equipo y de riesgo bajo. Los que se apoyan en una directiva documentada enlazan la fuente.
public static class PrivacyTweaks
{
    /// <summary>
    /// Several entries write different values under this same per-user key, so the path is kept in
    /// one place. Those entries never write a value name that another entry in this catalog also
    /// writes. Applying or undoing one therefore leaves its neighbours' values as they are. The
    /// SubscribedContent value names are used exactly as they appear here.
    /// </summary>
    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    /// <summary>
    /// This source is shared by the two search entries. Keeping it in one constant means both
    /// entries always point to the same reference.
    /// </summary>
    private const string SearchSource = "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-search";

    /// <summary>
    /// The getter-only property is initialized once when the class is first used, so every read
    /// returns the same list in the order written here. Only the two machine-wide entries set Risk
    /// and WhatCanBreak; the other entries leave those properties at whatever TweakDefinition
    /// defaults to. Most values written are 0, but the web-search and language-list entries write
    /// 1, so the value is not simply "0 disables". Entries with no documented source call Src with
    /// no arguments; the two search entries share SearchSource, and activity history passes its own
    /// link.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // Entries that need several writes list them all in one Ops call. Three entries write
            // three values each, two entries write two, and the rest write one. The group is
            // applied and undone as a single entry.
            Id = "privacy.disable-advertising-id", Category = TweakCategory.Privacy,
            Title = "Desactivar el identificador de publicidad",
            Description = "Impide que las aplicaciones usen tu identificador de publicidad para mostrarte anuncios personalizados. Los anuncios siguen apareciendo, pero dejan de basarse en ese identificador.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("publicidad", "anuncios", "advertising id", "rastreo"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-tailored-experiences", Category = TweakCategory.Privacy,
            Title = "No usar datos de diagnóstico para sugerencias",
            Description = "Evita que Microsoft use tus datos de diagnóstico para darte consejos y recomendaciones personalizadas. Verás sugerencias más genéricas; no se pierde ninguna función.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("experiencias personalizadas", "diagnóstico", "sugerencias", "tailored"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-start-suggestions", Category = TweakCategory.Privacy,
            Title = "Quitar sugerencias y anuncios del menú Inicio",
            Description = "Desactiva las aplicaciones sugeridas y los consejos promocionales que Windows muestra en el menú Inicio. No desinstala nada; solo deja de promocionar contenido.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-338388Enabled", 0),
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-338389Enabled", 0),
                CatalogBuilders.UserDword(Cdm, "SystemPaneSuggestionsEnabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("inicio", "sugerencias", "anuncios", "aplicaciones sugeridas", "consejos"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-lock-screen-tips", Category = TweakCategory.Privacy,
            Title = "Quitar datos curiosos y anuncios de la pantalla de bloqueo",
            Description = "Desactiva los datos, consejos y anuncios que Windows Spotlight superpone en la pantalla de bloqueo. Si usas Spotlight, las imágenes pueden seguir cambiando según tu configuración.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Cdm, "RotatingLockScreenOverlayEnabled", 0),
                CatalogBuilders.UserDword(Cdm, "SubscribedContent-338387Enabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("bloqueo", "spotlight", "pantalla de bloqueo", "datos curiosos"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-silent-app-installs", Category = TweakCategory.Privacy,
            Title = "Evitar instalación automática de apps sugeridas",
            Description = "Impide que Windows instale por su cuenta aplicaciones promocionadas en tu perfil de usuario. No elimina las aplicaciones que ya estén instaladas.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(Cdm, "SilentInstalledAppsEnabled", 0),
                CatalogBuilders.UserDword(Cdm, "OemPreInstalledAppsEnabled", 0),
                CatalogBuilders.UserDword(Cdm, "PreInstalledAppsEnabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("apps sugeridas", "instalación silenciosa", "bloatware", "preinstaladas"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-welcome-experience", Category = TweakCategory.Privacy,
            Title = "Ocultar «terminar de configurar tu dispositivo»",
            Description = "Desactiva el aviso periódico de Windows que te propone terminar de configurar el equipo y la pantalla de bienvenida tras las actualizaciones grandes.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("bienvenida", "configurar dispositivo", "scoobe", "pantalla de bienvenida"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-web-search-in-start", Category = TweakCategory.Privacy,
            Title = "Buscar solo en el equipo desde Inicio (sin Bing)",
            Description = "Quita las sugerencias de búsqueda web del menú Inicio y de la búsqueda de Windows. Dejas de ver resultados de Bing al escribir; la búsqueda local de archivos y apps sigue igual. Cierra sesión para que surta efecto.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(true),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1)),
            Sources = CatalogBuilders.Src(SearchSource),
            SearchTerms = CatalogBuilders.Terms("bing", "búsqueda web", "buscar", "sugerencias de búsqueda"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-search-highlights", Category = TweakCategory.Privacy,
            Title = "Ocultar los destacados de búsqueda",
            Description = "Quita las ilustraciones y eventos del día (efemérides, noticias) del cuadro de búsqueda de la barra de tareas. El cuadro de búsqueda sigue funcionando igual.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled", 0)),
            Sources = CatalogBuilders.Src(SearchSource),
            SearchTerms = CatalogBuilders.Terms("destacados", "search highlights", "buscar", "barra de tareas"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-feedback-prompts", Category = TweakCategory.Privacy,
            Title = "No pedir comentarios sobre Windows",
            Description = "Windows deja de preguntarte con ventanas emergentes si estás satisfecho con el sistema. Puedes seguir enviando comentarios a mano desde la aplicación Centro de opiniones.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("comentarios", "feedback", "encuestas", "siuf"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-language-list-websites", Category = TweakCategory.Privacy,
            Title = "No compartir tu lista de idiomas con sitios web",
            Description = "Impide que los sitios web accedan a tu lista de idiomas para ofrecerte contenido local. Algunas páginas pueden mostrarse en un idioma por defecto en lugar del tuyo.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("idioma", "idiomas", "sitios web", "accept language"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-app-launch-tracking", Category = TweakCategory.Privacy,
            Title = "No registrar las aplicaciones que abres",
            Description = "Windows deja de contar qué aplicaciones abres para armar las listas de «más usadas» del menú Inicio. Pierdes esa lista de apps frecuentes; no afecta al rendimiento.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("aplicaciones más usadas", "historial de apps", "inicio", "seguimiento"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-recent-and-frequent-files", Category = TweakCategory.Privacy,
            Title = "No mostrar archivos recientes ni carpetas frecuentes",
            Description = "El Explorador de archivos deja de listar archivos recientes y carpetas frecuentes en Acceso rápido. No borra el historial ya guardado; solo deja de mostrarse y de ampliarse.",
            Effect = TweakEffect.Both, Requirements = CatalogBuilders.UserOnly(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowRecent", 0),
                CatalogBuilders.UserDword(@"Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowFrequent", 0)),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("archivos recientes", "acceso rápido", "historial", "frecuentes"),
        },
        new TweakDefinition
        {
            Id = "privacy.disable-activity-history", Category = TweakCategory.Privacy,
            Title = "Desactivar el historial de actividades",
            Description = "Windows deja de registrar y de sincronizar con tu cuenta Microsoft las actividades que haces (aplicaciones y documentos abiertos). Se aplica mediante directivas del equipo.",
            Risk = TweakRisk.Low, Effect = TweakEffect.Both,
            WhatCanBreak = "Pierdes la continuidad entre dispositivos y el historial de actividades. Algunas pantallas de Configuración pueden mostrar «Algunos ajustes los administra tu organización».",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(
                CatalogBuilders.MachineDword(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableActivityFeed", 0),
                CatalogBuilders.MachineDword(@"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
                CatalogBuilders.MachineDword(@"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0)),
            Sources = CatalogBuilders.Src("https://learn.microsoft.com/windows/client-management/mdm/policy-csp-privacy"),
            SearchTerms = CatalogBuilders.Terms("historial de actividades", "línea de tiempo", "timeline", "actividad"),
        },
        new TweakDefinition
        {
            Id = "privacy.deny-location-access", Category = TweakCategory.Privacy,
            Title = "Desactivar los servicios de ubicación del equipo",
            Description = "Apaga el interruptor general de ubicación de Windows: ninguna aplicación puede conocer dónde estás.",
            Risk = TweakRisk.Low, Effect = TweakEffect.Both,
            WhatCanBreak = "Dejan de funcionar el clima automático, los mapas con tu posición, «Encontrar mi dispositivo» y la zona horaria automática basada en ubicación.",
            Requirements = CatalogBuilders.MachineWide(),
            Operations = CatalogBuilders.Ops(new RegistryValueOperation(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location", "Value", RegistryValueKindEx.String, "Deny")),
            Sources = CatalogBuilders.Src(),
            SearchTerms = CatalogBuilders.Terms("ubicación", "gps", "location", "localización"),
        },
    ];
}
