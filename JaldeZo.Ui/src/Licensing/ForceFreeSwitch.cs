namespace JaldeZo.Ui.Licensing;

/// <summary>
/// Interruptor <b>exclusivo de pruebas</b> para forzar el modo gratis sin tocar el
/// código: <c>WD_FORCE_FREE=1</c> en el entorno hace que <see cref="ProGate"/>
/// ignore el PRO activo. Solo actúa en builds de depuración: en <c>Release</c> el
/// interruptor no surte efecto nunca, así que el ejecutable de entrega no se puede
/// forzar.
/// <para>
/// El simulador gratis de la propia app (
/// <see cref="NavigationCatalog.PlanSimulatorKey"/>) sigue siendo el bypass
/// reversible para las demostraciones; este interruptor añade la forma por entorno
/// que faltaba para probar el flujo gratis de forma reproducible.
/// </para>
/// </summary>
public static class ForceFreeSwitch
{
    /// <summary>Variable de entorno que fuerza el modo gratis en builds de depuración.</summary>
    public const string VariableName = "WD_FORCE_FREE";

    /// <summary>Valor que activa el interruptor.</summary>
    private const string OnValue = "1";

    /// <summary>Leyenda que hace visible la shell en ventana mientras esté activo.</summary>
    public const string BadgeText = "PRO simulado: modo gratis (solo pruebas)";

#if DEBUG
    /// <summary>Indica si este ejecutable de depuración habilita el interruptor.</summary>
    public static bool IsDebugBuild => true;
#else
    /// <summary>Indica si este ejecutable de depuración habilita el interruptor.</summary>
    public static bool IsDebugBuild => false;
#endif

    /// <summary>
    /// <see langword="true"/> si el interruptor está activo <b>ahora</b>: la
    /// variable está definida en el entorno con el valor de activación y este es un
    /// ejecutable de pruebas (depuración).
    /// </summary>
    public static bool IsActive => Evaluate(
        Environment.GetEnvironmentVariable(VariableName),
        IsDebugBuild);

    /// <summary>
    /// Regla pura: el interruptor solo actúa en un ejecutable de pruebas y solo
    /// con el valor de activación. Separada del entorno para probarla sin
    /// contaminar la del resto de la suite.
    /// </summary>
    public static bool Evaluate(string? value, bool debugBuild)
        => debugBuild && string.Equals(value, OnValue, StringComparison.Ordinal);
}
