using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Catálogo de ajustes pequeños y reversibles del módulo de optimización: telemetría, IA,
/// animaciones y el menú contextual clásico.
/// </summary>
internal static class DebloatCatalogTweaks
{
    /// <summary>Catálogo completo de ajustes.</summary>
    public static readonly IReadOnlyList<DebloatItem> Items = new List<DebloatItem>
    {
        // --- Telemetría --------------------------------------------------------------------

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.Telemetry,
            "telemetry.location_sensor",
            "Desactivar sensor de ubicación y geolocalización",
            "Desactiva el servicio de geolocalización (lfsvc) y revoca el permiso de acceso a la " +
            "posición física en el Registro.",
            "Impide el rastreo continuo de la posición del equipo, ahorrando batería y ciclos de CPU; " +
            "solo si no usas funciones que dependan de la ubicación.",
            DebloatTier.Optional,
            "dejarán de funcionar la zona horaria automática, 'Buscar mi dispositivo' y las apps que usan tu ubicación (mapas, el tiempo)."),

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.Telemetry,
            "telemetry.advertising_id",
            "Desactivar ID de publicidad y anuncios dirigidos",
            "Desactiva el ID de publicidad de Windows que rastrea el comportamiento del usuario " +
            "para generar perfiles comerciales.",
            "Bajo riesgo; limita el seguimiento publicitario entre aplicaciones de la tienda.",
            DebloatTier.Recommended,
            null),

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.Telemetry,
            "telemetry.ceip_tasks",
            "Desactivar CEIP, DiagTrack y telemetría diagnóstica",
            "Desactiva el servicio de experiencias del usuario conectado (DiagTrack), " +
            "dmwappushservice y las tareas programadas de telemetría y diagnóstico.",
            "Es seguro desactivarlo en uso normal; reduce el envío de datos de diagnóstico y los " +
            "picos de CompatTelRunner.",
            DebloatTier.Recommended,
            null),

        // --- Inteligencia artificial -------------------------------------------------------

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.ArtificialIntelligence,
            "ai.copilot_button",
            "Desactivar botón e integración de Windows Copilot",
            "Oculta el icono de Copilot en la barra de tareas y aplica directivas para deshabilitar " +
            "su integración en el explorador.",
            "Es seguro desactivarlo; recupera espacio visual en la barra de tareas y bloquea los " +
            "procesos web subyacentes de Copilot.",
            DebloatTier.Recommended,
            null),

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.ArtificialIntelligence,
            "ai.windows_recall",
            "Desactivar directivas de Windows Recall",
            "Aplica directivas de seguridad para bloquear la captura continua de pantallas e indexación " +
            "con inteligencia artificial de Windows Recall.",
            "Evita que Windows guarde capturas periódicas de tu pantalla y reduce escrituras en el disco.",
            DebloatTier.Recommended,
            null),

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.ArtificialIntelligence,
            "ai.bing_start_search",
            "Desactivar búsquedas web de Bing en el Menú Inicio",
            "Restringe las búsquedas del Menú Inicio exclusivamente a archivos, programas y carpetas " +
            "locales del disco.",
            "Es seguro desactivarlo en uso normal; las búsquedas locales dejan de consultar internet y " +
            "se quitan los resultados web de Bing.",
            DebloatTier.Recommended,
            null),

        // --- Animaciones y respuesta visual -------------------------------------------------

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.Animations,
            "animations.responsive_windows",
            "Optimizar respuesta visual y animaciones de ventanas",
            "Establece MenuShowDelay en 0 ms y suprime la lentitud en la transición al minimizar o " +
            "maximizar ventanas.",
            "Bajo riesgo; reduce las animaciones para que la interfaz responda más rápido.",
            DebloatTier.Recommended,
            null),

        DebloatCatalogBuilder.Tweak(
            DebloatCategory.Animations,
            "animations.classic_context_menu",
            "Restaurar menú contextual clásico de Windows",
            "Restaura el menú contextual directo con todas las opciones al hacer clic derecho, " +
            "omitiendo 'Mostrar más opciones'.",
            "Bajo riesgo; ahorra un clic adicional en cada operación de archivos.",
            DebloatTier.Recommended,
            null)
    }.AsReadOnly();
}
