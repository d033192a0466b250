using System.Runtime.InteropServices;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Guardarraíl previo: añade <c>SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX</c> al modo
/// de error actual vía <c>SetErrorMode</c> antes de cualquier ventana, de modo que un fallo
/// crítico no despliegue un diálogo modal del sistema. Se llama una sola vez al arranque.
/// </summary>
public static class ErrorModeGuard
{
    public const uint SemFailCriticalErrors = 0x0001;
    public const uint SemNoGpFaultErrorBox = 0x0002;

    /// <summary>Activa la combinación y devuelve el valor tal y como queda aplicado.</summary>
    public static uint Apply()
    {
        // SetErrorMode returns the previous mode, so setting 0 is how the current one is read. The
        // flags are off for a moment between the two calls.
        uint current = SetErrorMode(0);
        // ORs the two flags in, keeping any flags already set by the process.
        uint combined = current | SemFailCriticalErrors | SemNoGpFaultErrorBox;
        SetErrorMode(combined);
        return combined;
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint SetErrorMode(uint mode);
}
