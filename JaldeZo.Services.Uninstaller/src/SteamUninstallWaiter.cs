using System.Diagnostics;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Asks Steam to uninstall a game and waits until the game's traces are gone: its
/// <c>Steam App &lt;id&gt;</c> Uninstall key and its <c>appmanifest_&lt;id&gt;.acf</c>.
/// Steam shows its own confirmation, so the wait ends only when the user accepts it there
/// or the timeout elapses.
/// </summary>
public sealed class SteamUninstallWaiter
{
    /// <summary>Interval between two checks of the game's traces.</summary>
    public static TimeSpan DefaultPollInterval { get; } = TimeSpan.FromSeconds(2);

    private static readonly string[] UninstallRoots =
    [
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    private readonly IFileSystemAccessor _fileSystem;
    private readonly IRegistryAccessor? _registry;
    private readonly IShellLauncher _launcher;

    public SteamUninstallWaiter(IFileSystemAccessor fileSystem, IRegistryAccessor? registry, IShellLauncher launcher)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _registry = registry;
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
    }

    /// <summary>
    /// Opens <c>steam://uninstall/&lt;appId&gt;</c> through the shell (never as a process of its own,
    /// so the running Steam client takes the request), then polls every <paramref name="pollInterval"/>.
    /// <paramref name="directExe"/> (steam.exe from the uninstall command, or <c>null</c>) locates
    /// the Steam folder whose manifest is watched. Cancellation of the token propagates.
    /// </summary>
    public async Task<SteamUninstallResult> UninstallAsync(
        int appId,
        string? directExe,
        TimeSpan timeout,
        TimeSpan pollInterval,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var manifests = ManifestPaths(appId, directExe);
        var stopwatch = Stopwatch.StartNew();

        await _launcher.LaunchAsync(SteamUninstallUri.BuildUri(appId), cancellationToken).ConfigureAwait(false);
        progress?.Report("Esperando a que Steam desinstale el juego (confirma la desinstalación en la ventana de Steam)…");

        while (HasTraces(appId, manifests))
        {
            if (stopwatch.Elapsed >= timeout)
            {
                var minutes = Math.Max(1, (int)Math.Round(timeout.TotalMinutes));
                return new SteamUninstallResult(
                    SteamUninstallOutcome.TimedOut,
                    $"Steam no terminó de desinstalar el juego en {minutes} min; sigue instalado.");
            }

            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }

        return new SteamUninstallResult(SteamUninstallOutcome.Completed, "Steam desinstaló el juego.");
    }

    private bool HasTraces(int appId, IReadOnlyList<string> manifests)
    {
        try
        {
            return manifests.Any(_fileSystem.FileExists)
                || (_registry is not null && UninstallRoots.Any(root => _registry.KeyExists($@"{root}\Steam App {appId}")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // An unreadable trace counts as present: the game is never reported gone without proof.
            Trace.TraceWarning($"No se pudo comprobar la desinstalación de Steam: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// The manifest in the folder of <paramref name="directExe"/> and in the Steam folder the
    /// user's registry names.
    /// </summary>
    private List<string> ManifestPaths(int appId, string? directExe)
    {
        var roots = new List<string?>
        {
            string.IsNullOrWhiteSpace(directExe) ? null : Path.GetDirectoryName(directExe),
            _registry?.GetValue(@"HKCU\Software\Valve\Steam", "SteamPath")?.ToString()?.Replace('/', '\\')
        };

        return roots
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.Combine(r!, "steamapps", $"appmanifest_{appId}.acf"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
