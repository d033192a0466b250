#nullable enable

namespace JaldeZo.Core.Tweaks;

/// <summary>Reglas compartidas de las tareas programadas: qué ruta es válida y cuáles no se tocan.</summary>
public static class ScheduledTaskPath
{
    /// <summary>Trozos de ruta que delatan una tarea de Defender, Windows Update o la seguridad.</summary>
    private static readonly string[] ForbiddenFragments =
    {
        @"defender",
        @"antimalware",
        @"windowsupdate",
        @"updateorchestrator",
        @"waasmedic",
        @"servicing",
        @"security",
        @"bitlocker",
        @"systemrestore",
        @"\windows\registry\", // copia de seguridad del registro
        @"certificateservicesclient",
        @"exploitguard",
        @"device guard",
        @"firewall",
    };

    /// <summary>Largo máximo de una ruta de tarea programada.</summary>
    private const int MaxLength = 260;

    /// <summary>Si la ruta sirve para una tarea programada: empieza por barra y ningún trozo acaba en espacio o punto.</summary>
    public static bool IsValid(string? path)
    {
        // The length limit applies to the whole path, leading slash included. "\" alone passes
        // this check but fails next, since its only segment is empty.
        if (string.IsNullOrEmpty(path) || path!.Length > MaxLength || path[0] != '\\')
            return false;

        // A doubled or trailing backslash leaves an empty segment and makes the path invalid.
        return path[1..].Split('\\').All(IsValidSegment);
    }

    /// <summary>
    /// Motivo por el que la ruta está prohibida, o <see langword="null"/> si se puede tocar.
    /// </summary>
    public static string? ForbiddenReason(string? path)
    {
        // An empty path is not forbidden here; IsValid rejects it on its own.
        if (string.IsNullOrEmpty(path))
            return null;

        // Las rutas llegan con la barra que traiga el JSON
        var probe = path!.Replace('/', '\\');

        // This is a substring match with no word edges, so any path containing "security" or
        // "servicing" anywhere is refused.
        return ForbiddenFragments.Any(f => probe.Contains(f, StringComparison.OrdinalIgnoreCase))
            ? "Tareas de Defender, Windows Update o seguridad"
            : null;
    }

    /// <summary>Si un trozo de ruta sirve como nombre o carpeta de una tarea.</summary>
    private static bool IsValidSegment(string segment)
    {
        // Each segment holds 1 to 128 characters.
        if (segment.Length is 0 or > 128)
            return false;

        // A segment cannot start with a space, dash or dot, and cannot end with a space or dot.
        if (!IsHead(segment[0]) || segment[^1] is ' ' or '.')
            return false;

        // Only ASCII letters, digits, _ { } space - and . are allowed; non-ASCII letters are
        // rejected.
        return segment.All(c => IsHead(c) || c is ' ' or '-' or '.');
    }

    /// <summary>Primera letra de un trozo de ruta.</summary>
    private static bool IsHead(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '{' or '}';
}
