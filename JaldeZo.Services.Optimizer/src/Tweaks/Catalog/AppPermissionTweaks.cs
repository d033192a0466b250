/*
 * Builds six catalog entries that each deny apps access to one resource for the current user. Each
 * entry comes from the same factory, which writes the string "Deny" to the value named Value under
 * a per-resource subkey of ConsentStore in the current-user hive. Every entry is low risk, takes
 * effect immediately, and needs no admin rights and no reboot. Entries differ only in id suffix,
 * subkey name, texts and search terms. The list is built once, when the class is first used.
 */
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>Negar a las apps el acceso a sensores y datos.</summary>
/// <remarks>
/// Cada recurso tiene un interruptor general bajo
/// <c>...\CurrentVersion\CapabilityAccessManager\ConsentStore\&lt;recurso&gt;</c>. Poner su valor
/// <c>Value</c> a <c>Deny</c> niega el acceso.
/// </remarks>
public static class AppPermissionTweaks
{
    /// <summary>
    /// The trailing backslash matters because Deny appends the subkey name directly. For example,
    /// "webcam" yields ...\ConsentStore\webcam, while without the backslash the result would be
    /// ...\ConsentStorewebcam.
    /// </summary>
    private const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>
    /// The id suffix and the registry subkey are separate arguments because they do not always
    /// match. "camera" writes to the webcam subkey, "calendar" to appointments, "notifications" to
    /// userNotificationListener and "diagnostics" to appDiagnostics. Changing one does not change
    /// the other.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } = new List<TweakDefinition>
    {
        Deny("camera", "webcam",
            title: "Negar el acceso de las apps a la cámara",
            description: "Apaga el interruptor general de cámara en Privacidad: ninguna app podrá usarla hasta que lo reactives.",
            whatCanBreak: "Videollamadas (Teams, Zoom, Meet), Windows Hello con cámara y apps de fotos dejarán de ver la cámara.",
            "cámara", "webcam", "permisos", "privacidad"),

        Deny("microphone", "microphone",
            title: "Negar el acceso de las apps al micrófono",
            description: "Apaga el interruptor general de micrófono en Privacidad: ninguna app podrá grabar audio hasta que lo reactives.",
            whatCanBreak: "Llamadas, reuniones, dictado por voz y grabadores dejarán de oír el micrófono.",
            "micrófono", "audio", "permisos", "privacidad"),

        Deny("contacts", "contacts",
            title: "Negar el acceso de las apps a los contactos",
            description: "Las apps ya no pueden leer los contactos de tu cuenta ni del equipo.",
            whatCanBreak: "Correo, Personas y apps de mensajería no podrán sugerir ni importar contactos.",
            "contactos", "personas", "permisos", "privacidad"),

        Deny("calendar", "appointments",
            title: "Negar el acceso de las apps al calendario",
            description: "Las apps ya no pueden leer ni crear eventos en tu calendario.",
            whatCanBreak: "Calendario, Correo y apps de reuniones no podrán mostrar ni agregar tus eventos.",
            "calendario", "citas", "agenda", "permisos", "privacidad"),

        Deny("notifications", "userNotificationListener",
            title: "Negar a las apps leer tus notificaciones",
            description: "Impide que las apps lean las notificaciones de otras apps. Las notificaciones normales se siguen mostrando.",
            whatCanBreak: "Pulseras inteligentes, Vincular con el teléfono y apps que reenvían notificaciones dejarán de recibirlas.",
            "notificaciones", "acceso a notificaciones", "permisos", "privacidad"),

        Deny("diagnostics", "appDiagnostics",
            title: "Negar el acceso a la información de diagnóstico de otras apps",
            description: "Impide que las apps vean qué otras apps tienes abiertas y cuántos recursos usan.",
            whatCanBreak: "Algunas utilidades de monitoreo de apps de la Tienda no podrán listar procesos de otras apps.",
            "diagnóstico", "procesos", "apps abiertas", "permisos", "privacidad")
    };

    /// <summary>
    /// The id is "privacy.apps-deny-" plus the suffix, so Deny("calendar", "appointments") gives id
    /// privacy.apps-deny-calendar and one operation on ConsentStore\appointments. UserOnly() with
    /// no arguments sets RequiresAdmin false and RequiresReboot false. The search terms array from
    /// the params list is handed on unchanged.
    /// </summary>
    private static TweakDefinition Deny(string idSuffix, string capability, string title,
        string description, string whatCanBreak, params string[] terms) => new()
    {
        Id = "privacy.apps-deny-" + idSuffix,
        Category = TweakCategory.Privacy,
        Title = title,
        Description = description,
        Risk = TweakRisk.Low,
        Effect = TweakEffect.Immediate,
        WhatCanBreak = whatCanBreak,
        Requirements = CatalogBuilders.UserOnly(),
        Operations = CatalogBuilders.Ops(CatalogBuilders.UserString(ConsentStore + capability, "Value", "Deny")),
        Sources = CatalogBuilders.Src(
            "https://learn.microsoft.com/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services"),
        SearchTerms = CatalogBuilders.Terms(terms)
    };
}
