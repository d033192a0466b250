/*
 * Handles scheduled-task enable or disable operations through IScheduledTaskControl. Each
 * operation gives one rollback entry whose target is the task path and whose values are "enabled"
 * or "disabled". A null read of the task state stands for a task that could not be read; it blocks
 * availability and entry building, and it makes matching and position checks fail. RestoreAsync
 * validates the stored entry, reads the current state and writes only when it differs from the
 * original.
 */
using JaldeZo.Core.Models;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Tarea programada. La reversión solo escribe el valor guardado
/// si la tarea no está ya en él.
/// </summary>
internal sealed class TaskOperationHandler : IExtraOperationHandler
{
    private readonly IScheduledTaskControl _tasks;

    public TaskOperationHandler(IScheduledTaskControl tasks)
    {
        _tasks = tasks;
    }

    public bool CanHandle(TweakOperation op) => op is ScheduledTaskStateOperation;

    public bool Owns(RollbackEntry entry) => entry.Kind == RollbackKind.ScheduledTaskState;

    public string Describe(TweakOperation op) => $"tarea {((ScheduledTaskStateOperation)op).TaskPath}";

    public string Label(RollbackEntry entry) => $"La tarea {entry.Target}";

    /// <summary>
    /// Only the path shape is checked locally. Any null read from GetEnabledAsync, whatever its
    /// cause, produces the does-not-exist message.
    /// </summary>
    public async Task<string?> UnavailableAsync(TweakOperation op, CancellationToken ct)
    {
        var task = (ScheduledTaskStateOperation)op;
        if (!ScheduledTaskPath.IsValid(task.TaskPath))
        {
            return "la ruta de la tarea programada no es válida";
        }

        return await _tasks.GetEnabledAsync(task.TaskPath, ct) is null ? $"la tarea {task.TaskPath} no existe en este equipo" : null;
    }

    public async Task<bool> MatchesAsync(TweakOperation op, CancellationToken ct)
    {
        var task = (ScheduledTaskStateOperation)op;
        // A null read never equals either boolean, so an unreadable task counts as not matching.
        return await _tasks.GetEnabledAsync(task.TaskPath, ct) == task.Enabled;
    }

    /// <summary>
    /// Each task has a single entry, so any pending entry of this kind for the same path covers it
    /// whatever its values. The path is compared case-insensitively, and no I/O is needed.
    /// </summary>
    public Task<bool> IsCoveredAsync(IReadOnlyCollection<RollbackEntry> pending, TweakOperation op, CancellationToken ct)
    {
        var task = (ScheduledTaskStateOperation)op;
        return Task.FromResult(pending.Any(e => Owns(e) && string.Equals(e.Target, task.TaskPath, StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<IReadOnlyList<RollbackEntry>> BuildEntriesAsync(TweakOperation op, string sessionId, string origin, CancellationToken ct)
    {
        var task = (ScheduledTaskStateOperation)op;
        // The state is read before the write so OriginalValue records what restore must bring
        // back.
        var enabled = await _tasks.GetEnabledAsync(task.TaskPath, ct)
            ?? throw new InvalidOperationException("La tarea no existe.");
        return new[]
        {
            new RollbackEntry
            {
                SessionId = sessionId,
                Origin = origin,
                Kind = RollbackKind.ScheduledTaskState,
                Target = task.TaskPath,
                ExistedBefore = true,
                OriginalValue = Text(enabled),
                NewValue = Text(task.Enabled)
            }
        };
    }

    public Task WriteAsync(TweakOperation op, CancellationToken ct)
    {
        var task = (ScheduledTaskStateOperation)op;
        // Writes unconditionally; unlike RestoreAsync, there is no read first.
        return _tasks.SetEnabledAsync(task.TaskPath, task.Enabled, ct);
    }

    public async Task<EntryPosition> PositionOfAsync(RollbackEntry entry, CancellationToken ct)
    {
        var current = await _tasks.GetEnabledAsync(entry.Target, ct);
        if (current is null)
        {
            return EntryPosition.Other;
        }

        // NewValue is compared first, so if both stored values are equal the result is AtNew.
        var text = Text(current.Value);
        return text == entry.NewValue
            ? EntryPosition.AtNew
            : text == entry.OriginalValue ? EntryPosition.AtOriginal : EntryPosition.Other;
    }

    public async Task RestoreAsync(RollbackEntry entry, CancellationToken ct)
    {
        // Only the two texts produced by Text are accepted; anything else in the journal throws
        // before the task is touched.
        if (!ScheduledTaskPath.IsValid(entry.Target) || entry.OriginalValue is not ("enabled" or "disabled"))
        {
            throw new InvalidOperationException("Entrada de tarea programada no válida en el journal.");
        }

        var original = entry.OriginalValue == "enabled";
        // A null read differs from both booleans, so an unreadable task still gets the write
        // attempt.
        if (await _tasks.GetEnabledAsync(entry.Target, ct) == original)
        {
            return;
        }

        await _tasks.SetEnabledAsync(entry.Target, original, ct);
    }

    /// <summary>
    /// These two strings are the journal format that RestoreAsync accepts; changing them would make
    /// existing entries fail to restore.
    /// </summary>
    private static string Text(bool enabled) => enabled ? "enabled" : "disabled";
}
