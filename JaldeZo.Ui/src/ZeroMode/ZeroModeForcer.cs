using System.ComponentModel;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Cierra los procesos en lote, y solo los que <see cref="CanForce"/> deja pasar. Es la
/// última línea de defensa: la clasificación ya los descartó, pero otro cinturón antes de cada
/// terminación no sobra.
/// </summary>
public sealed class ZeroModeForcer
{
    private readonly IProcessActions _processes;
    private readonly ProcessClassifierContext _context;

    public ZeroModeForcer(IProcessActions processes, ProcessClassifierContext context)
    {
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Cierra <paramref name="permitted"/>: vuelve a pasar cada uno por las barreras de seguridad y
    /// termina por identidad (PID + huella), de modo que un PID reutilizado nunca mata quien no toca.
    /// </summary>
    public Task<IReadOnlyList<ZeroModeProcessResult>> ForceAsync(
        IReadOnlyList<ClassifiedProcess> permitted,
        IProgress<ZeroModeProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(permitted);

        // Capacity matches the input because every entry, attempted or not, always gets exactly
        // one result in order.
        var results = new List<ZeroModeProcessResult>(permitted.Count);
        for (var i = 0; i < permitted.Count; i++)
        {
            // Salir lo antes posible al pedirlo: lo que ya se cerró queda cerrado, el resto no se toca.
            if (cancellationToken.IsCancellationRequested)
            {
                // Once cancelled, each remaining process is still reported as NotAttempted, so the
                // result list stays aligned with the input.
                results.Add(new ZeroModeProcessResult(permitted[i], ZeroModeOutcome.NotAttempted,
                    "No se llegó a intentar: la operación se canceló."));
                continue;
            }

            // Progress counts from zero: index i means i processes are done before this one
            // starts.
            progress?.Report(new ZeroModeProgress(i, permitted.Count, $"Forzando el cierre de {permitted[i].Process.Name}"));

            results.Add(ForceOne(permitted[i]));
        }

        // Reported even when cancelled, so a listener always sees a final count equal to the
        // total.
        progress?.Report(new ZeroModeProgress(permitted.Count, permitted.Count, "Listo"));

        // The work runs synchronously; the task is only a completed wrapper, so cancellation is
        // checked between processes, not during a kill.
        return Task.FromResult<IReadOnlyList<ZeroModeProcessResult>>(results);
    }

    /// <summary>Cierra un proceso, reclasificándolo antes: ZERO solo fuerza las categorías seguras.</summary>
    private ZeroModeProcessResult ForceOne(ClassifiedProcess classified)
    {
        // Una segunda pasada defensiva: ningún fallo de la clasificación puede traducirse en cerrar.
        if (classified.IsLocked || classified.IsProtected
            || classified.Category == ZeroModeCategory.Own
            || IsCritical(classified.Process))
        {
            return new ZeroModeProcessResult(classified, ZeroModeOutcome.Protected,
                "Protegido: nunca se fuerza el cierre de este proceso.");
        }

        // Y el cinturón de la política: ninguna categoría no admitida ni componente de plataforma la salta.
        if (!CanForce(classified.Category) || ZeroModeNameLists.IsPlatformComponent(Bare(classified.Process.Name), classified.Process.ExecutablePath))
            return new ZeroModeProcessResult(classified, ZeroModeOutcome.Protected,
                "Protegido: es un componente, servicio, VPN o seguridad del sistema; el forzado nunca los termina.");

        // The start time and path are the fingerprint: a reused PID with a different start time or
        // executable must not be killed.
        var identity = new ProcessIdentity(
            classified.Process.ProcessId,
            classified.Process.StartTimeUtc,
            classified.Process.ExecutablePath);

        try
        {
            // Only Killed counts as forced; a vanished or reused PID is reported as Closed because
            // nothing of ours is left running.
            return _processes.KillIfUnchanged(identity) switch
            {
                ProcessKillOutcome.Killed => new ZeroModeProcessResult(classified, ZeroModeOutcome.ForcedClosed,
                    "Se forzó el cierre (lo no guardado se perdió)."),
                ProcessKillOutcome.NotRunning => new ZeroModeProcessResult(classified, ZeroModeOutcome.Closed,
                    "Ya se había cerrado."),
                ProcessKillOutcome.IdentityChanged => new ZeroModeProcessResult(classified, ZeroModeOutcome.Closed,
                    "Ese número de proceso lo usa ahora otro programa; no se tocó."),
                _ => new ZeroModeProcessResult(classified, ZeroModeOutcome.Failed,
                    "No se pudo verificar qué proceso es, así que no se tocó."),
            };
        }
        catch (Win32Exception exception)
        {
            // Access denied and similar OS refusals become a Failed result instead of aborting the
            // whole batch.
            return new ZeroModeProcessResult(classified, ZeroModeOutcome.Failed,
                $"Windows no permitió cerrarlo: {exception.Message}");
        }
    }

    /// <summary>¿Admite ZERO forzarse el cierre de esta categoría comprobada? Decisión pura, testeable.</summary>
    public static bool CanForce(ZeroModeCategory category)
        => category is ZeroModeCategory.UserProgram or ZeroModeCategory.GameLauncher
           or ZeroModeCategory.GameRunning or ZeroModeCategory.CloudSync;

    /// <summary>
    /// Strips a trailing ".exe" in any case, e.g. "Nvidia Share.EXE" becomes "Nvidia Share", so
    /// name prefixes match either form.
    /// </summary>
    private static string Bare(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>
    /// Also guards the current process id and anything the guard ties to the Windows directory.
    /// </summary>
    private bool IsCritical(ProcessSnapshot process)
        => CriticalProcessGuard.IsProtected(process.ProcessId, process.Name, process.ExecutablePath,
            _context.CurrentProcessId, _context.WindowsDirectory);
}
