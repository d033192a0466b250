/*
 * Wraps a DebloatItem for the list view: only the selection flag is stored here, and every other
 * property is computed from the model on each read, so the texts follow the model's current status
 * and category. The constructor pre-selects an item only when it is not yet applied, belongs to
 * the recommended or aggressive set, and is not protected. Category and description become Spanish
 * display text, falling back to the model's own values when no mapping exists.
 */
using System.ComponentModel;
using JaldeZo.Core.Interfaces;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui;

/// <summary>
/// Wrapper ligero para representar un elemento de debloat en la interfaz.
/// </summary>
public class DebloatItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Kept as given and never replaced. Only IsSelected raises PropertyChanged, so a binding sees
    /// a change in the model's values only when it reads the computed properties again.
    /// </summary>
    public DebloatItem Model { get; }
    
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping equal values keeps a two-way binding from raising PropertyChanged for an
            // assignment that changes nothing.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // El resto del estado se lee directo del modelo: mantenerlo en copias duplicaría la
    // fuente de verdad.
    public string Key => Model.Key;
    public string Name => Model.Name;
    /// <summary>
    /// Known categories get a Spanish label, and any other enum value is shown by its enum name.
    /// </summary>
    public string Category => Model.Category switch
    {
        DebloatCategory.BuiltInApps => "Apps Preinstaladas",
        DebloatCategory.Telemetry => "Telemetría",
        DebloatCategory.Copilot => "IA / Copilot",
        DebloatCategory.Animations => "Efectos Visuales",
        DebloatCategory.Services => "Servicios",
        DebloatCategory.GamingMode => "Modo Gamer",
        _ => Model.Category.ToString()
    };
    /// <summary>
    /// Only the Applied status reads as purged; every other status, not just NotApplied, is shown
    /// as still enabled in Windows.
    /// </summary>
    public string StatusText => Model.CurrentStatus == DebloatItemStatus.Applied
        ? "Purgado / Desactivado"
        : "Habilitado en Windows";
    /// <summary>
    /// Derived on every read from the current status through StatusSeverityMap, like StatusText.
    /// </summary>
    public StatusSeverity StatusSeverity => StatusSeverityMap.From(Model.CurrentStatus);
    /// <summary>Si no entra en ninguna tanda (recomendada ni agresiva). Solo se toca a conciencia.</summary>
    public bool IsOptional => !Model.IncludedInRecommended && !Model.IncludedInAggressive;
    public bool IsProtected => Model.IsProtected;

    /// <summary>Si nace tildado: aplicable, no opcional y no protegido.</summary>
    public bool IsSelectableByDefault => Model.CurrentStatus == DebloatItemStatus.NotApplied && !IsOptional && !IsProtected;

    public string SafetyBadge => Model.SafetyBadge;
    /// <summary>
    /// Optional items always keep the model's description. Other items are looked up by key,
    /// compared in lower case so "Bloatware.TikTok" matches "bloatware.tiktok", and keys without an
    /// entry keep the model text.
    /// </summary>
    public string Description => IsOptional ? Model.Description : TranslateDescription(Model.Key, Model.Description);

    public DebloatItemViewModel(DebloatItem model)
    {
        Model = model;
        // Written to the field rather than the property, so construction raises no
        // PropertyChanged. An item already Applied starts unselected, as does one that is optional
        // or protected.
        _isSelected = IsSelectableByDefault;
    }

    // Las entradas sin traducir conservan el texto original de la definición.
    private static string TranslateDescription(string key, string fallback) => key.ToLowerInvariant() switch
    {
        "bloatware.tiktok" => "Aplicación de videos patrocinada preinstalada. Seguro de eliminar.",
        "bloatware.disney" => "Cliente de streaming patrocinado. Seguro de eliminar.",
        "bloatware.solitaire" => "Colección de juegos de cartas con anuncios integrados.",
        "bloatware.news" => "Agregador de noticias MSN con consumo de red en segundo plano.",
        "bloatware.weather" => "Aplicación de pronóstico del clima de Windows.",
        "bloatware.skype" => "Cliente de comunicación Skype preinstalado por defecto.",
        "bloatware.spotify" => "Cliente de música Spotify preinstalado.",
        "bloatware.clipchamp" => "Editor de video en la nube Clipchamp preinstalado.",
        "bloatware.tips" => "Avisos emergentes de sugerencias y promociones de Windows.",
        "bloatware.teams" => "Cliente personal de Microsoft Teams integrado en la barra de tareas.",
        "bloatware.feedback" => "Centro de comentarios y encuestas de diagnóstico de Microsoft.",
        "telemetry.location" => "Rastreo de ubicación física innecesario en computadores de escritorio.",
        "telemetry.advertising_id" => "Identificador publicitario para anuncios dirigidos en aplicaciones.",
        "telemetry.diagnostic_data" => "Envío de datos de telemetría y diagnósticos periódicos a Microsoft.",
        "telemetry.ceip_tasks" => "Tareas programadas de recolección de uso del Programa de Mejora (CEIP).",
        "ai.copilot_taskbar" => "Botón y acceso directo de Copilot en la barra de tareas de Windows 11.",
        "ai.copilot_policy" => "Motor de inteligencia artificial Copilot y conexiones en segundo plano.",
        "ai.recall_snapshots" => "Capturas automáticas de pantalla y actividad del usuario (Windows Recall).",
        "ai.cortana" => "Asistente de voz Cortana en desuso.",
        "ai.bing_search" => "Búsqueda web automática en Bing integrada en el menú Inicio.",
        "animations.menu_delay" => "Retardo artificial de 400ms al desplegar menús contextuales.",
        "animations.visual_effects" => "Animaciones lentas de minimización y apertura de ventanas.",
        "animations.classic_context_menu" => "Restaura el menú contextual clásico rápido sin el submenú 'Mostrar más opciones'.",
        "services.maps_broker" => "Servicio de descarga y actualización de mapas sin conexión.",
        "services.fax" => "Servicio de transmisión y recepción de faxes para oficinas antiguas.",
        "services.retail_demo" => "Modo de demostración de tiendas para exhibir equipos en escaparates.",
        "services.remote_registry" => "Servicio que permite a usuarios remotos modificar el registro de Windows.",
        "services.dmwappush" => "Servicio de enrutamiento de mensajes WAP y diagnóstico de telemetría.",
        "services.smart_card" => "Lector de tarjetas inteligentes bancarias o militares físicas.",
        "services.mixed_reality" => "Portal de realidad mixta para visores VR de Microsoft.",
        "services.sysmain" => "Servicio SysMain/Superfetch: precarga intensiva en memoria y disco.",
        _ => fallback
    };
}
