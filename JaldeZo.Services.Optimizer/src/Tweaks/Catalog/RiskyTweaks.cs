/*
 * Defines eight high-risk tweak definitions that give up kernel isolation, credential protection,
 * CPU mitigations or crash diagnostics in exchange for speed or compatibility. Each entry pairs
 * user-facing text (title, description, what can break, who it suits, how to undo) with the
 * operations that carry out the change. Every entry is marked High risk with a PerformanceGain
 * effect and uses AdminReboot() requirements. Most entries hold one MachineDword operation that
 * names a key path, a value name and a number. The CPU mitigation entry holds two. The class
 * applies nothing itself: consumers read All and act on each entry's Operations and Requirements.
 */
using JaldeZo.Core.Tweaks;
using static JaldeZo.Services.Optimizer.Tweaks.Catalog.CatalogBuilders;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Ajustes de seguridad y rendimiento que implican elegir entre proteccion y velocidad.
///
/// Desactivar VBS, HVCI y la Integridad de Memoria aumenta la superficie de
/// ataque del kernel y debilita el aislamiento que las maquinas modernas usan
/// para credenciales y virtualizacion. Por eso viven aqui separados del resto
/// de protecciones: la guia oficial recomienda mantenerlos activados, y solo
/// merece la pena desactivarlos cuando se ha medido una mejora real para un
/// caso concreto, por ejemplo un equipo antiguo o un controlador que no arranca
/// con la integridad de memoria activa. Todos requieren reiniciar: el cambio no
/// surte efecto hasta que Windows vuelve a arrancar.
/// </summary>
public static class RiskyTweaks
{
    /// <summary>
    /// Key path with no hive prefix, written as a verbatim string so each backslash is literal.
    /// Only the VBS entry uses this constant. The memory-integrity entry spells out a longer path
    /// that begins with the same text and adds Scenarios\HypervisorEnforcedCodeIntegrity. That path
    /// is a regular string with doubled backslashes, which yields the same single separators.
    /// Editing this constant therefore does not move the memory-integrity value; the two must be
    /// changed together.
    /// </summary>
    private const string DeviceGuard = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    /// <summary>
    /// Shared by both operations of the Spectre and Meltdown entry, FeatureSettingsOverride and
    /// FeatureSettingsOverrideMask, so the pair always lands under the same key. That entry writes
    /// them as a unit, 3 and 3, inside one Ops call. Keeping one constant stops the override and
    /// its mask from being split across two keys by an edit to only one of them.
    /// </summary>
    private const string MemoryManagement = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    /// <summary>
    /// Used only by the SEHOP entry, which writes DisableExceptionChainValidation = 1 here. The
    /// value name is phrased as a disable switch, so 1 turns the protection off. This is the
    /// opposite polarity of the Enable-style values elsewhere in this list, which are set to 0.
    /// </summary>
    private const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";

    /// <summary>
    /// Reference address for the VBS entry, passed through Src. It is stored only as a string and
    /// nothing in this class fetches it. This constant and HvciSource are the only named sources;
    /// the other six entries pass their address inline.
    /// </summary>
    private const string VbsSource =
        "https://learn.microsoft.com/windows-hardware/design/device-experiences/oem-vbs";
    /// <summary>
    /// Reference address for the memory-integrity entry only. The line break after the equals sign
    /// is layout alone: it is a single literal, not a concatenation.
    /// </summary>
    private const string HvciSource =
        "https://learn.microsoft.com/windows/security/hardware-security/enable-virtualization-based-protection-of-code-integrity";

    /// <summary>Ajuste de maquina que requiere administrador y reinicio.</summary>
    private static TweakRequirements AdminReboot() =>
        new() { RequiresAdmin = true, RequiresReboot = true };

    /// <summary>
    /// Built once by the static initializer when the class is first used, then returned on every
    /// read; the property has no setter, so callers cannot replace the catalog. The collection
    /// expression keeps the written order, which is the order consumers see. Each entry calls
    /// AdminReboot() separately. That helper runs new() on every call, so no two definitions share
    /// one TweakRequirements instance, and changing one entry's requirements object cannot affect
    /// another.
    /// </summary>
    public static IReadOnlyList<TweakDefinition> All { get; } =
    [
        new TweakDefinition
        {
            // Ids take a dotted area.action form, and in this list the prefix matches Category
            // (security., memory., storage.). Written numbers follow each value name's polarity.
            // Enable-style names get 0 to switch a feature off (EnableVirtualizationBasedSecurity,
            // Enabled, CrashDumpEnabled, and LsaCfgFlags likewise 0). Disable-style names get 1
            // (DisableExceptionChainValidation, NtfsDisable8dot3NameCreation). For example, the
            // 8.3 entry writes NtfsDisable8dot3NameCreation = 1, not 0, to stop short-name
            // creation. A new entry must choose its number by the same reading of the value name,
            // or it will do the reverse of its Title.
            Id = "security.disable-vbs",
            Category = TweakCategory.Security,
            Title = "Desactivar la seguridad basada en virtualización (VBS)",
            Description = "Apaga la capa de virtualización que Windows usa para aislar partes del sistema. " +
                          "En algunos juegos y equipos con poca potencia mejora los fotogramas y la fluidez. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "El kernel deja de estar aislado: un programa malicioso con privilegios puede manipularlo " +
                           "con más facilidad. También se desactivan Credential Guard y la Integridad de memoria si " +
                           "dependían de VBS.",
            ForWhom = "Quien juega en un equipo de uso personal, mantiene Windows al día, no instala software dudoso " +
                      "y midió una mejora real.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; también puedes usar el punto de restauración " +
                        "creado antes de aplicarlo.",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword(DeviceGuard, "EnableVirtualizationBasedSecurity", 0)),
            Sources = Src(VbsSource),
            SearchTerms = Terms("vbs", "virtualización", "seguridad basada en virtualización", "juegos", "rendimiento",
                "aislamiento del núcleo")
        },
        new TweakDefinition
        {
            Id = "security.disable-memory-integrity",
            Category = TweakCategory.Security,
            Title = "Desactivar la Integridad de memoria (HVCI)",
            Description = "Apaga la comprobación de código que Windows hace dentro del núcleo para bloquear " +
                          "controladores no confiables. Puede dar más fotogramas en juegos y resolver incompatibilidades " +
                          "con controladores antiguos. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Un controlador vulnerable o malicioso puede cargarse en el núcleo sin bloqueo, que es la " +
                           "protección que se pierde. Algunos antitrampas o programas de seguridad pueden advertirlo.",
            ForWhom = "Quien tiene un controlador antiguo que no arranca con la Integridad de memoria, o un equipo de " +
                      "juego que mide mejor rendimiento sin ella.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; o vuelve a activar la Integridad de memoria en " +
                        "Seguridad de Windows > Aislamiento del núcleo.",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword("SYSTEM\\CurrentControlSet\\Control\\DeviceGuard" +
                                          "\\Scenarios\\HypervisorEnforcedCodeIntegrity", "Enabled", 0)),
            Sources = Src(HvciSource),
            SearchTerms = Terms("hvci", "integridad de memoria", "aislamiento del núcleo", "controladores", "juegos",
                "core isolation")
        },
        new TweakDefinition
        {
            Id = "security.disable-credential-guard",
            Category = TweakCategory.Security,
            Title = "Desactivar Credential Guard",
            Description = "Evita que Windows active Credential Guard, que aísla las credenciales usando virtualización " +
                          "y consume parte del rendimiento. Solo cambia equipos donde Windows lo activa por defecto. " +
                          "Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Las contraseñas y los hashes guardados en memoria quedan expuestos a herramientas de robo " +
                           "de credenciales si el equipo se compromete.",
            ForWhom = "Equipos personales fuera de un dominio donde Credential Guard choca con software de " +
                      "virtualización o máquinas virtuales.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el valor original de LsaCfgFlags " +
                        "(o se borra si no existía).",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword(@"SYSTEM\CurrentControlSet\Control\Lsa", "LsaCfgFlags", 0)),
            Sources = Src("https://learn.microsoft.com/windows/security/identity-protection/credential-guard/configure"),
            SearchTerms = Terms("credential guard", "lsacfgflags", "credenciales", "virtualización", "dominio")
        },
        new TweakDefinition
        {
            Id = "security.disable-cpu-mitigations",
            Category = TweakCategory.Security,
            Title = "Desactivar las mitigaciones de Spectre y Meltdown",
            Description = "Windows deja de aplicar las protecciones por software contra Spectre (variante 2) y " +
                          "Meltdown. En procesadores antiguos puede recuperar rendimiento; en los modernos casi no " +
                          "cambia nada. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "El procesador deja de estar protegido contra estos ataques: una página web o un programa " +
                           "malicioso podría leer memoria de otros procesos, incluidas contraseñas. La ganancia real " +
                           "suele ser pequeña.",
            ForWhom = "Equipos sin conexión o de laboratorio con procesadores antiguos, donde una medición real justifica " +
                      "el cambio.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restauran los dos valores originales (o se " +
                        "borran si no existían).",
            Requirements = AdminReboot(),
            Operations = Ops(
                MachineDword(MemoryManagement, "FeatureSettingsOverride", 3),
                MachineDword(MemoryManagement, "FeatureSettingsOverrideMask", 3)),
            Sources = Src("https://support.microsoft.com/help/4072698"),
            SearchTerms = Terms("spectre", "meltdown", "mitigaciones", "procesador", "cpu", "featuresettingsoverride",
                "ejecución especulativa")
        },
        new TweakDefinition
        {
            Id = "security.disable-sehop",
            Category = TweakCategory.Security,
            Title = "Desactivar la validación de la cadena de excepciones (SEHOP)",
            Description = "Quita una protección del sistema que evita ciertos ataques por desbordamiento de " +
                          "memoria. Sirve para que arranquen programas muy antiguos que chocan con ella. No mejora el " +
                          "rendimiento. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Los programas dejan de estar protegidos contra ataques que sobrescriben el manejo de " +
                           "excepciones, una técnica clásica de malware.",
            ForWhom = "Solo quien necesita ejecutar un programa antiguo concreto que se cierra al abrirse y confirmó que " +
                      "SEHOP es la causa.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el valor original de " +
                        "DisableExceptionChainValidation.",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword(KernelKey, "DisableExceptionChainValidation", 1)),
            Sources = Src("https://support.microsoft.com/help/956607"),
            SearchTerms = Terms("sehop", "excepciones", "compatibilidad", "programas antiguos", "desbordamiento")
        },
        new TweakDefinition
        {
            Id = "memory.disable-fault-tolerant-heap",
            Category = TweakCategory.Memory,
            Title = "Desactivar el montón tolerante a fallos (FTH)",
            Description = "Windows deja de aplicar de forma automática correcciones de memoria a programas que fallan " +
                          "repetidamente. Útil al depurar o medir un programa con su comportamiento original. " +
                          "Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Los programas que antes se estabilizaban solos por FTH vuelven a cerrarse de golpe por " +
                           "errores de memoria, y esos cierres son más difíciles de diagnosticar.",
            ForWhom = "Desarrolladores o quien depura un programa y necesita ver sus fallos reales sin las correcciones " +
                      "automáticas.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el valor original de Enabled.",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword(@"SOFTWARE\Microsoft\FTH", "Enabled", 0)),
            Sources = Src("https://learn.microsoft.com/windows/win32/win7appqual/fault-tolerant-heap"),
            SearchTerms = Terms("fth", "montón", "heap", "fallos", "memoria", "tolerante a fallos")
        },
        new TweakDefinition
        {
            Id = "storage.disable-crash-dumps",
            Category = TweakCategory.Storage,
            Title = "Desactivar los volcados de memoria tras un pantallazo azul",
            Description = "Windows deja de guardar el archivo de volcado cuando el sistema se cierra por un error " +
                          "grave, ahorrando espacio en disco y algo de tiempo al reiniciar. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Tras un pantallazo azul no queda archivo para averiguar la causa: ni tú ni un técnico " +
                           "podrán analizar el error, y el problema puede repetirse sin explicación.",
            ForWhom = "Equipos estables con poco espacio en disco donde no te interesa diagnosticar pantallazos azules.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; se restaura el tipo de volcado original " +
                        "(normalmente automático).",
            Requirements = AdminReboot(),
            Operations = Ops(MachineDword(@"SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", 0)),
            Sources = Src("https://learn.microsoft.com/windows-hardware/drivers/debugger/enabling-a-kernel-mode-dump-file"),
            SearchTerms = Terms("volcado", "dump", "pantallazo azul", "bsod", "crashcontrol", "espacio en disco")
        },
        new TweakDefinition
        {
            Id = "storage.disable-8dot3-names",
            Category = TweakCategory.Storage,
            Title = "Dejar de crear nombres cortos 8.3 en NTFS",
            Description = "Windows ya no genera el nombre corto de estilo MS-DOS para cada archivo nuevo, lo que " +
                          "acelera un poco las carpetas con muchísimos archivos. Los nombres cortos ya creados se " +
                          "conservan. Requiere reiniciar.",
            Risk = TweakRisk.High,
            Effect = TweakEffect.PerformanceGain,
            WhatCanBreak = "Instaladores, copias de seguridad o programas antiguos de 16 bits que dependen del nombre " +
                           "corto pueden fallar con archivos nuevos, y el error es difícil de relacionar con este " +
                           "ajuste.",
            ForWhom = "Equipos con carpetas enormes y software moderno, donde ningún programa viejo usa nombres 8.3.",
            HowToUndo = "Revierte el ajuste en JaldeZo y reinicia; los nombres cortos de archivos creados " +
                        "mientras estuvo activo no se generan después.",
            Requirements = AdminReboot(),
            Operations = Ops(
                MachineDword(@"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisable8dot3NameCreation", 1)),
            Sources = Src("https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-8dot3name"),
            SearchTerms = Terms("8.3", "nombres cortos", "ntfs", "fsutil", "carpetas grandes", "ms-dos")
        }
    ];
}
