namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Decide si se instala el volcado de desbordamiento de pila: siempre en depuración; en Release
/// solo con <c>WD_CRASH_DUMP=1</c>.
/// </summary>
public static class StackDumpMode
{
    /// <summary>Variable de entorno que lo enciende en Release.</summary>
    public const string VariableName = "WD_CRASH_DUMP";

    /// <summary>Si el volcado debe instalarse en este arranque.</summary>
    public static bool ShouldInstallNow()
    {
#if DEBUG
        return true;
#else
        return string.Equals(Environment.GetEnvironmentVariable(VariableName), "1", StringComparison.Ordinal);
#endif
    }
}
