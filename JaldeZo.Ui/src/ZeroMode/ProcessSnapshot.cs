/*
 * Holds a captured view of one running process, pairs it with its classification, and derives a
 * key for grouping the processes of one program. ProgramKeys turns the executable path into a
 * lowercase full path, or falls back to a per-process key when no usable path exists.
 */
using System;
using System.IO;

namespace JaldeZo.Ui.ZeroMode;

public sealed record ProcessSnapshot(
    int ProcessId,
    string Name,
    string? ExecutablePath,
    DateTime StartTimeUtc,
    long MemoryBytes,
    bool HasWindow,
    bool IsBusy = false,
    string Arguments = "",
    int ParentProcessId = 0,
    bool? VisibleWindow = null)
{
    /// <summary>
    /// VisibleWindow is used only when it is set. When it is null, the result falls back to
    /// HasWindow.
    /// </summary>
    public bool HasVisibleWindow => VisibleWindow ?? HasWindow;
}

public sealed record ClassifiedProcess(
    ProcessSnapshot Process,
    ZeroModeCategory Category,
    string Reason,
    bool IsProtected,
    bool IsLocked,
    bool IsDynamic,
    string? AppKey = null,
    string? AppName = null)
{
    /// <summary>Clave de agrupación de la app: el paquete si se conoce, la ruta del ejecutable si no.</summary>
    public string AppGroupKey => AppKey ?? ProgramKey;

    /// <summary>Nombre legible de la app, del paquete o, en su defecto, el nombre del ejecutable.</summary>
    public string DisplayAppName => string.IsNullOrWhiteSpace(AppName) ? ZeroModeAppNames.ExeLabel(Process.Name) : AppName!;

    /// <summary>
    /// This is recomputed on each access.
    /// </summary>
    public string ProgramKey => ProgramKeys.For(Process);
}

public static class ProgramKeys
{
    public static string For(ProcessSnapshot process)
    {
        ArgumentNullException.ThrowIfNull(process);

        // A missing, relative or malformed path gives a key such as "pid:4120", so those processes
        // never share a group.
        return NormalizePath(process.ExecutablePath) ?? $"pid:{process.ProcessId}";
    }

    public static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var trimmed = path.Trim();
            // Relative paths are rejected instead of being resolved against the current directory.
            // Lowercasing makes "C:\Apps\Foo.exe" and "c:\apps\foo.exe" one key.
            return Path.IsPathFullyQualified(trimmed) ? Path.GetFullPath(trimmed).ToLowerInvariant() : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path is treated the same as a missing one.
            return null;
        }
    }
}
