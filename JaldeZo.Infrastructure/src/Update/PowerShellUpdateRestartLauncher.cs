/*
 * Starts a hidden Windows PowerShell helper that waits for a process to exit, deletes backup files
 * and relaunches the updated executable. TryStart validates every path first. BuildStartInfo
 * passes the fixed script as a Base64 UTF-16LE EncodedCommand and hands the per-run values over
 * through environment variables. The injected starter then runs the process, and failures of the
 * caught exception types come back as false with an error string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace JaldeZo.Infrastructure.Update;

/// <summary>
/// Produce un script UTF-16LE mediante una cadena literal para asignarla a EncodedCommand.
/// </summary>
public sealed class PowerShellUpdateRestartLauncher : IUpdateRestartLauncher
{
    /// <summary>
    /// The script reads these variable names literally through $env:, so renaming a constant
    /// without editing ScriptContent breaks the handoff.
    /// </summary>
    internal const string PidVariable = "WD_UPDATE_PID";
    internal const string TargetVariable = "WD_UPDATE_TARGET";
    internal const string OldFilesVariable = "WD_UPDATE_OLDFILES";
    /// <summary>
    /// ScriptContent hardcodes this character when it splits the list, so the two must change
    /// together.
    /// </summary>
    internal const char BackupSeparator = '|';
    internal const string LogVariable = "WD_UPDATE_LOG";
    internal const string InstallDirVariable = "WD_UPDATE_INSTALLDIR";
    /// <summary>
    /// Exit code 2 means the process did not exit within 60 seconds, and 1 means any other error,
    /// logged with a timestamp when a log path is set. Each backup that exists gets up to 10 delete
    /// attempts 500 ms apart. After the tenth failure the loop gives up silently and the relaunch
    /// still happens.
    /// </summary>
    internal const string ScriptContent = """
$ErrorActionPreference = 'Stop'
$log = $env:WD_UPDATE_LOG
function LogLine([string]$m) { if ($log) { Microsoft.PowerShell.Management\Add-Content -LiteralPath $log -Value ('{0:o} {1}' -f (Microsoft.PowerShell.Utility\Get-Date), $m) } }
try {
    $processId = [int]$env:WD_UPDATE_PID
    $target = $env:WD_UPDATE_TARGET
    $oldFiles = @(([string]$env:WD_UPDATE_OLDFILES).Split('|') | Microsoft.PowerShell.Core\Where-Object { $_ })
    $p = Microsoft.PowerShell.Management\Get-Process -Id $processId -ErrorAction SilentlyContinue
    if ($p -and -not $p.WaitForExit(60000)) { LogLine 'Timeout esperando el cierre de la aplicacion.'; exit 2 }
    foreach ($oldFile in $oldFiles) {
        if (-not (Microsoft.PowerShell.Management\Test-Path -LiteralPath $oldFile)) { continue }
        for ($i = 0; $i -lt 10; $i++) {
            try { Microsoft.PowerShell.Management\Remove-Item -LiteralPath $oldFile -Force -ErrorAction Stop; break }
            catch { Microsoft.PowerShell.Utility\Start-Sleep -Milliseconds 500 }
        }
    }
    Microsoft.PowerShell.Management\Start-Process -FilePath $target -WorkingDirectory $env:WD_UPDATE_INSTALLDIR
}
catch { LogLine $_.Exception.Message; exit 1 }
""";

    private readonly Func<ProcessStartInfo, bool> _starter;

    public PowerShellUpdateRestartLauncher()
        : this(StartProcess)
    {
    }

    internal PowerShellUpdateRestartLauncher(Func<ProcessStartInfo, bool> starter) =>
        _starter = starter ?? throw new ArgumentNullException(nameof(starter));

    internal static string PowerShellPath => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    public bool TryStart(int processIdToWait, string targetExecutable, IReadOnlyList<string> backupsToDelete, string workDirectory, out string? error)
    {
        error = ValidateInputs(targetExecutable, backupsToDelete, workDirectory);
        if (error is not null)
        {
            return false;
        }

        try
        {
            // A false result from the starter, as when Process.Start returns null, becomes an
            // error without an exception.
            if (_starter(BuildStartInfo(processIdToWait, targetExecutable, backupsToDelete, workDirectory)))
            {
                return true;
            }

            error = "No se pudo iniciar el ayudante de reinicio.";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            error = "No se pudo iniciar el ayudante de reinicio: " + ex.Message;
            return false;
        }
    }

    internal static ProcessStartInfo BuildStartInfo(int pid, string target, IReadOnlyList<string> backups, string workDirectory)
    {
        var psi = new ProcessStartInfo
        {
            FileName = PowerShellPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workDirectory
        };
        // Because the script travels in EncodedCommand, no script file is written. ArgumentList
        // quotes each argument separately.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-EncodedCommand", EncodedScript() })
        {
            psi.ArgumentList.Add(argument);
        }

        // Hardening runs first so its PS* removal cannot strip the WD_UPDATE_ values set below.
        HardenPowerShellEnvironment(psi.Environment);
        psi.Environment[PidVariable] = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        psi.Environment[TargetVariable] = target;
        psi.Environment[InstallDirVariable] = Path.GetDirectoryName(target)!;
        // For example, backups C:\a.old and C:\b.old become "C:\a.old|C:\b.old". An empty list
        // gives an empty string, which the script reduces to no files.
        psi.Environment[OldFilesVariable] = string.Join(BackupSeparator, backups);
        psi.Environment[LogVariable] = Path.Combine(workDirectory, "update.log");
        return psi;
    }

    /// <summary>Módulos del sistema de Windows PowerShell 5.1.</summary>
    internal static string SystemModulePath =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules");

    /// <summary>
    /// Un PSModulePath heredado puede apuntar a módulos de otra versión de PowerShell;
    /// se eliminan las variables PS* heredadas y se fija la ruta de módulos del sistema.
    /// </summary>
    private static void HardenPowerShellEnvironment(IDictionary<string, string?> environment)
    {
        // The keys are copied with ToArray before removal, because removing them while enumerating
        // the live key collection would throw. Matching ignores case.
        foreach (var key in environment.Keys.Where(k => k.StartsWith("PS", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            environment.Remove(key);
        }

        environment["PSModulePath"] = SystemModulePath;
    }

    private static string EncodedScript() =>
        Convert.ToBase64String(Encoding.Unicode.GetBytes(ScriptContent));

    /// <summary>
    /// The checks run in order, and the first one that fails decides the message. A null backups
    /// list fails like a bad path, while an empty list passes.
    /// </summary>
    private static string? ValidateInputs(string target, IReadOnlyList<string> backups, string workDirectory)
    {
        if (!IsSafeAbsolutePath(target))
        {
            return "Ruta del ejecutable a relanzar no válida.";
        }

        if (backups is null || !backups.All(IsSafeAbsolutePath))
        {
            return "Ruta de la copia de seguridad no válida.";
        }

        if (!IsSafeAbsolutePath(workDirectory))
        {
            return "Directorio de trabajo del ayudante no válido.";
        }

        return null;
    }

    /// <summary>
    /// Rejects only a whole segment equal to "..". For example, C:\App\..\x.exe fails, while
    /// C:\App\x..exe passes.
    /// </summary>
    private static bool IsSafeAbsolutePath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path)
        && !path.Any(char.IsControl)
        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
        && !path.Split('\\', '/').Contains("..");

    private static bool StartProcess(ProcessStartInfo psi)
    {
        // Disposing here releases only the Process object. The helper keeps running.
        using var process = Process.Start(psi);
        return process is not null;
    }
}
