/*
 * Sorts running-process snapshots into Zero Mode categories. Each entry gets a user-facing reason
 * and flags for whether it is kept (protected), cannot be unchecked (locked) or is kept only
 * because of current activity (dynamic). Classify runs ClassifyOne on every snapshot; if any
 * result is a running game, it then makes every game launcher protected and dynamic, and finally
 * passes the list and optional user overrides to ZeroModeAppGrouper. ClassifyOne, ClassifyUserSide
 * and ClassifyActivity form one ordered chain of checks where the first match wins, so moving a
 * check changes the category a process receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Holds the process id and folder paths the classifier compares against; ForThisMachine fills them
/// from the running environment.
/// </summary>
public sealed record ProcessClassifierContext(
    int CurrentProcessId,
    string WindowsDirectory,
    IReadOnlyList<string> ProgramFilesDirectories,
    IReadOnlyList<string> DefenderDirectories)
{
    /// <summary>
    /// Empty Program Files paths are dropped and case-insensitive duplicates removed, so a machine
    /// where both folders resolve to the same path yields a single entry.
    /// </summary>
    public static ProcessClassifierContext ForThisMachine()
        => new(
            CurrentProcessId: Environment.ProcessId,
            WindowsDirectory: Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            ProgramFilesDirectories: new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            DefenderDirectories: new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform"),
            });
}

public sealed class ProcessClassifier
{
    private readonly IGameProcessDetector _games;
    private readonly ProcessClassifierContext _ctx;

    public ProcessClassifier(IGameProcessDetector games, ProcessClassifierContext context)
    {
        _games = games ?? throw new ArgumentNullException(nameof(games));
        _ctx = context ?? throw new ArgumentNullException(nameof(context));
    }

    public IReadOnlyList<ClassifiedProcess> Classify(
        IReadOnlyList<ProcessSnapshot> snapshots,
        IReadOnlyDictionary<string, bool>? userOverrides = null)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        var classified = snapshots.Select(ClassifyOne).ToList();

        // A single running game anywhere in the snapshot is enough to protect every launcher.
        var anyGame = classified.Any(c => c.Category == ZeroModeCategory.GameRunning);
        var withGameContext = classified.Select(c => WithRunningGame(c, anyGame)).ToList();

        return ZeroModeAppGrouper.Assign(withGameContext, userOverrides);
    }

    /// <summary>
    /// Only GameLauncher entries change, and only when a game is running. The record copy keeps the
    /// category and other fields and overrides protection, the dynamic flag and the reason.
    /// </summary>
    private static ClassifiedProcess WithRunningGame(ClassifiedProcess c, bool anyGame)
    {
        if (c.Category != ZeroModeCategory.GameLauncher || !anyGame)
        {
            return c;
        }

        return c with
        {
            IsProtected = true,
            IsDynamic = true,
            Reason = "Hay un juego en ejecución: se conserva su lanzador para no perder la partida (puedes desmarcarlo si quieres cerrarlo).",
        };
    }

    private ClassifiedProcess ClassifyOne(ProcessSnapshot p)
    {
        // Bare strips a trailing .exe so the name lists compare bare names: "Steam.exe" becomes
        // "Steam".
        var name = Bare(p.Name);
        var path = p.ExecutablePath ?? string.Empty;
        // hasPath is true only when ProgramKeys.NormalizePath returns a value for the path, which
        // may be empty if the identity lookup failed.
        var hasPath = ProgramKeys.NormalizePath(path) is not null;
        var inWindows = hasPath && IsUnderWindows(path);

        // The own-process check comes first, so JaldeZo never lands in any other category.
        if (p.ProcessId == _ctx.CurrentProcessId || name.Equals("jaldezo", StringComparison.OrdinalIgnoreCase))
        {
            return Make(p, ZeroModeCategory.Own, "Es JaldeZo: no se cierra a sí misma.", isProtected: true, locked: true);
        }

        // A Protected verdict is checked before the missing-path case, while the SessionComponent
        // verdict is checked only after the Windows installer case.
        var risk = CriticalProcessGuard.Classify(p.ProcessId, p.Name, path, _ctx.CurrentProcessId, _ctx.WindowsDirectory, _ctx.DefenderDirectories);
        if (risk == ProcessKillRisk.Protected)
        {
            return Make(p, ZeroModeCategory.WindowsCritical, "Proceso crítico de Windows o de su seguridad: cerrarlo afecta a todo el sistema.", isProtected: true, locked: true);
        }

        if (!hasPath)
        {
            // No ver la ruta impide confirmar que de verdad es lo que parece: nunca se cierra.
            return Make(p, ZeroModeCategory.WindowsCritical, "Windows no deja ver su ruta, así que no se puede verificar qué es: no se toca.", isProtected: true, locked: true);
        }

        // Instalador de Windows: interrumpirlo a medias puede dejar el sistema dañado.
        if (inWindows && ZeroModeNameLists.WindowsInstallers.Contains(name))
        {
            // Applies only to names on the installer list whose executable lies under the Windows
            // folder, outside the temp and tasks subfolders that IsUnderWindows excludes.
            return Make(p, ZeroModeCategory.InstallerUpdater, "Instalación o actualización de Windows en curso: no se interrumpe.", isProtected: true, locked: true);
        }

        if (risk == ProcessKillRisk.SessionComponent)
        {
            return Make(p, ZeroModeCategory.WindowsCritical, "Componente de la sesión de Windows (escritorio, barra de tareas, entrada de texto): nunca se cierra.", isProtected: true, locked: true);
        }

        return ClassifyUserSide(p, name, path, inWindows);
    }

    private ClassifiedProcess ClassifyUserSide(ProcessSnapshot p, string name, string path, bool inWindows)
    {
        // Defender folders are tested separately because the Platform folder is under ProgramData,
        // not under the Windows directory.
        var inDefender = IsUnder(path, _ctx.DefenderDirectories);

        if ((inWindows || inDefender) && ZeroModeNameLists.WindowsSecurityComponents.Contains(name))
        {
            return Make(p, ZeroModeCategory.Security, "Seguridad de Windows: no se cierra.", isProtected: true, locked: true);
        }

        // Vendor names count only when the executable lies under a Program Files folder; the same
        // name elsewhere falls through to later checks.
        if (IsUnder(path, _ctx.ProgramFilesDirectories) && ZeroModeNameLists.SecurityVendors.Contains(name))
        {
            return Make(p, ZeroModeCategory.Security, "Antivirus o protección instalada: no se cierra.", isProtected: true, locked: true);
        }

        if (ZeroModeNameLists.VpnAndRemote.Contains(name) || ZeroModeNameLists.IsVpnFamily(name))
        {
            // VPN and remote tools are protected but not locked, so the user can still uncheck
            // them.
            return Make(p, ZeroModeCategory.VpnRemote, "VPN o acceso remoto: cerrarlo cortaría tu conexión o te dejaría sin VPN sin que lo notes.", isProtected: true);
        }

        if (ZeroModeNameLists.GameLaunchers.Contains(name) || IsLauncherPath(path))
        {
            // Launchers start unprotected; Classify protects them afterwards only if a game is
            // running.
            return Make(p, ZeroModeCategory.GameLauncher, "Lanzador de juegos: se cierra salvo que haya un juego en marcha.", isProtected: false);
        }

        // Game detection runs after the launcher check, so a launcher never becomes GameRunning.
        // The detector receives the raw name including .exe, while the pattern receives the bare
        // name.
        if (_games.IsGameProcess(p.Name) || ZeroModeNameLists.GameNamePattern.IsMatch(name) || ZeroModeNameLists.ContainsAny(path, ZeroModeNameLists.GameLibraryFragments))
        {
            return Make(p, ZeroModeCategory.GameRunning, "Esto es un juego en ejecución: se conserva abierto para no perder la partida (puedes desmarcarlo si quieres cerrarlo).", isProtected: true, @dynamic: true);
        }

        if (ZeroModeNameLists.IsPlatformComponent(name, path))
        {
            return Make(p, ZeroModeCategory.PlatformComponent, "Es un componente de Microsoft, de la tarjeta gráfica o de un periférico: se conserva y nunca se fuerza su cierre.", isProtected: true);
        }

        return ClassifyActivity(p, name, path, inWindows);
    }

    private ClassifiedProcess ClassifyActivity(ProcessSnapshot p, string name, string path, bool inWindows)
    {
        // From here on the checks look at activity: installer-like names are kept regardless of
        // activity, while backup tools are kept only when IsBusy is true.
        if (ZeroModeNameLists.ContainsAny(name, ZeroModeNameLists.InstallerFragments))
        {
            return Make(p, ZeroModeCategory.InstallerUpdater, "Parece un instalador o actualizador abierto: cerrarlo puede dejar algo a medias.", isProtected: true, @dynamic: true);
        }

        if (ZeroModeNameLists.ContainsAny(name, ZeroModeNameLists.BackupFragments) && p.IsBusy)
        {
            return Make(p, ZeroModeCategory.InstallerUpdater, "Copia de seguridad con actividad: cerrarla puede dejarla incompleta.", isProtected: true, @dynamic: true);
        }

        // Cloud clients are always CloudSync; IsBusy only decides whether they are protected.
        if (ZeroModeNameLists.CloudClients.Contains(name))
        {
            return p.IsBusy
                ? Make(p, ZeroModeCategory.CloudSync, "Sincronizando en la nube (actividad detectada): cerrarlo puede dejar archivos a medias.", isProtected: true, @dynamic: true)
                : Make(p, ZeroModeCategory.CloudSync, "Cliente de la nube sin actividad en este momento.", isProtected: false);
        }

        // Anything still unmatched under the Windows folder stays locked; everything else is an
        // ordinary user program that may be closed.
        return inWindows
            ? Make(p, ZeroModeCategory.WindowsCritical, "Componente de Windows: no se cierra.", isProtected: true, locked: true)
            : Make(p, ZeroModeCategory.UserProgram, "Programa de usuario.", isProtected: false);
    }

    /// <summary>
    /// A launcher folder counts only if the path has none of the fragments marking a game installed
    /// inside the launcher's folders, so those games reach the game checks instead.
    /// </summary>
    private static bool IsLauncherPath(string path)
        => ZeroModeNameLists.ContainsAny(path, ZeroModeNameLists.LauncherPathFragments)
           && !ZeroModeNameLists.ContainsAny(path, ZeroModeNameLists.GameInsideLauncherFragments);

    /// <summary>
    /// AppKey and AppName are left null here; the list goes through ZeroModeAppGrouper.Assign
    /// afterwards.
    /// </summary>
    private static ClassifiedProcess Make(
        ProcessSnapshot p,
        ZeroModeCategory category,
        string reason,
        bool isProtected,
        bool locked = false,
        bool @dynamic = false)
        => new(
            Process: p,
            Category: category,
            Reason: reason,
            IsProtected: isProtected,
            IsLocked: locked,
            IsDynamic: @dynamic,
            AppKey: null,
            AppName: null);

    private static string Bare(string name)
    {
        // Null becomes empty. For " app.EXE ", trimming gives "app.EXE" and [..^4] drops the four
        // extension characters, leaving "app".
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^4]
            : trimmed;
    }

    private bool IsUnderWindows(string path)
    {
        if (!IsUnder(path, new[] { _ctx.WindowsDirectory }))
        {
            return false;
        }

        // The relative part starts one character past the trimmed root. With C:\Windows and
        // C:\Windows\Temp\x.exe it is "Temp\x.exe\", which starts with temp\ and so is not treated
        // as Windows. The appended backslash lets a path ending in a Tasks folder still match.
        var relative = path[(_ctx.WindowsDirectory.TrimEnd('\\').Length + 1)..] + "\\";
        return !relative.StartsWith("temp\\", StringComparison.OrdinalIgnoreCase)
               && !relative.Contains("\\tasks\\", StringComparison.OrdinalIgnoreCase)
               && !relative.StartsWith("tasks\\", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnder(string path, IEnumerable<string> roots)
    {
        var full = ProgramKeys.NormalizePath(path);
        // Blank roots are skipped. The separator appended to each root keeps C:\Windows from
        // matching a sibling folder such as C:\WindowsOld.
        return full is not null && roots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Any(r => full.StartsWith(Path.TrimEndingDirectorySeparator(r).ToLowerInvariant() + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }
}
