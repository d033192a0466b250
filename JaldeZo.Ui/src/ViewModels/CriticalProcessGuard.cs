using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JaldeZo.Ui.ViewModels;

/// <summary>Decide si un proceso es crítico para Windows y no debe finalizarse.
/// Puro y testeable: el llamador resuelve la ruta del proceso y, si quiere, las
/// carpetas de Defender y se las pasa.
/// Los pids del kernel se protegen por pid, no por nombre.</summary>
public static class CriticalProcessGuard
{
    /// <summary>
    /// PIDs 0 and 4 are protected by number, whatever name is reported for them.
    /// </summary>
    private static readonly HashSet<int> KernelPids = new() { 0, 4 };

    private static readonly HashSet<string> CriticalNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "memory compression", "secure system",
        "smss", "csrss", "wininit", "winlogon", "lsass", "lsaiso", "services", "dwm",
        "fontdrvhost", "svchost", "spoolsv", "sihost", "lsm", "securityhealthservice",
    };

    private static readonly HashSet<string> DefenderNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "msmpeng", "nissrv",
    };

    /// <summary>Componentes de la sesión del usuario (shell, consola, entrada, audio).
    /// Si su ejecutable está en la carpeta de Windows se clasifican como componente
    /// de sesión; fuera de ella se tratan como un proceso normal.</summary>
    private static readonly HashSet<string> SessionComponentNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "ctfmon", "runtimebroker", "conhost", "taskhostw", "audiodg",
    };

    /// <summary>Atajo: true solo si <see cref="Classify"/> devuelve Protected
    /// (con las carpetas de Defender por defecto).</summary>
    public static bool IsProtected(int processId, string? processName, string? executablePath, int currentProcessId, string windowsDirectory)
        => Classify(processId, processName, executablePath, currentProcessId, windowsDirectory) == ProcessKillRisk.Protected;

    public static ProcessKillRisk Classify(
        int processId, string? processName, string? executablePath,
        int currentProcessId, string windowsDirectory,
        IReadOnlyList<string>? defenderDirectories = null)
    {
        // The application's own process and the kernel PIDs are always Protected, before any name
        // is checked.
        if (processId == currentProcessId || KernelPids.Contains(processId))
            return ProcessKillRisk.Protected;

        var name = BareName(processName);

        // A critical name counts only if the executable lies under the Windows folder, or its path
        // is unknown. A copy with the same name elsewhere falls through to later checks.
        if (CriticalNames.Contains(name) && IsGenuineLocation(executablePath, new[] { windowsDirectory }))
            return ProcessKillRisk.Protected;

        // The Windows folder is added to the Defender folders, so a Defender process under the
        // Windows folder is also recognised.
        var defenderDirs = (defenderDirectories ?? DefaultDefenderDirectories())
            .Append(windowsDirectory);
        if (DefenderNames.Contains(name) && IsGenuineLocation(executablePath, defenderDirs))
            return ProcessKillRisk.Protected;

        // Shell y consola genuinos (en la carpeta de Windows) son componentes de la sesión.
        if (SessionComponentNames.Contains(name) && IsGenuineLocation(executablePath, new[] { windowsDirectory }))
            return ProcessKillRisk.SessionComponent;

        return ProcessKillRisk.Allowed;
    }

    private static IReadOnlyList<string> DefaultDefenderDirectories() => new[]
    {
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Windows Defender"),
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform"),
    };

    private static string BareName(string? processName)
    {
        var name = (processName ?? string.Empty).Trim();
        // Accepts names with or without the extension and ignores case: " LSASS.exe " becomes
        // "LSASS", which matches "lsass".
        return name.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    /// <summary>Una ruta desconocida, o sin carpetas de confianza, se trata como genuina.</summary>
    private static bool IsGenuineLocation(string? executablePath, IEnumerable<string> trustedDirectories)
    {
        // Blank trusted folders are ignored. If none remain, any path is treated as genuine.
        var dirs = trustedDirectories.Where(d => !string.IsNullOrWhiteSpace(d)).ToArray();
        // An unknown path counts as genuine, so a process whose path cannot be resolved is still
        // classified by name alone.
        if (string.IsNullOrWhiteSpace(executablePath) || dirs.Length == 0)
            return true;

        // A separator is appended, so "C:\Windows" does not match "C:\WindowsApps\...".
        return dirs.Any(dir => executablePath.StartsWith(
            Path.TrimEndingDirectorySeparator(dir) + Path.DirectorySeparatorChar,
            System.StringComparison.OrdinalIgnoreCase));
    }
}
