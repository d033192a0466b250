using System.IO;
using System.Runtime.InteropServices;

namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Volcado de desbordamiento de pila: un manejador vectorial de excepciones de Windows que, ante
/// <c>EXCEPTION_STACK_OVERFLOW</c>, deja en la carpeta de diagnóstico las últimas acciones antes
/// de que el proceso muera (un desbordamiento no pasa por los manejadores .NET). Se registra el
/// último, después del manejador del runtime (entrar en código .NET antes que él es un error fatal):
/// solo ve lo que el runtime deja pasar, como un desbordamiento en código nativo; uno en código .NET
/// puede terminarlo el propio runtime antes de llegar aquí. Solo Windows.
/// </summary>
public static class StackOverflowDumper
{
    /// <summary>Prefijo del archivo del volcado.</summary>
    public const string FilePrefix = "desbordamiento-pila-";

    private const uint ExceptionStackOverflow = 0xC00000FD;
    private const int ExceptionContinueSearch = 0;

    private static string? s_directory;
    private static ActionTrail? s_trail;
    private static nint s_handle;

    // Kept in a static field so the delegate handed to Windows is never collected.
    private static readonly VectoredHandler s_handler = OnException;

    /// <summary>Instala el manejador una vez; devuelve si quedó instalado.</summary>
    public static bool Install(string directory, ActionTrail trail)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(trail);
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (s_handle != 0)
        {
            return true;
        }

        s_directory = directory;
        s_trail = trail;
        s_handle = AddVectoredExceptionHandler(0, s_handler);
        return s_handle != 0;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int VectoredHandler(nint exceptionPointers);

    private static int OnException(nint exceptionPointers)
    {
        // EXCEPTION_POINTERS starts with the record pointer, and the record starts with its code.
        var record = Marshal.ReadIntPtr(exceptionPointers);
        if (record == 0 || unchecked((uint)Marshal.ReadInt32(record)) != ExceptionStackOverflow || s_directory is null)
        {
            return ExceptionContinueSearch;
        }

        try
        {
            // TrySnapshot does not wait: the thread that overflowed may hold the trail's lock.
            var entries = s_trail?.TrySnapshot(0) ?? Array.Empty<string>();
            File.WriteAllText(
                Path.Combine(s_directory, FilePrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"),
                "JaldeZo - desbordamiento de pila\nÚltimas acciones (antiguas primero):\n" + string.Join('\n', entries));
        }
        catch
        {
            // Best effort: the process is about to end in any case.
        }

        return ExceptionContinueSearch;
    }

    [DllImport("kernel32.dll")]
    private static extern nint AddVectoredExceptionHandler(uint first, VectoredHandler handler);
}
