using System;

namespace JaldeZo.Core.Models;

/// <summary>
/// Snapshot de un valor tocado por un tweak, cmdlet o arranque. Permite revertir sin restaurar
/// un punto de restauración completo y deja un registro auditable de qué cambió el programa.
/// </summary>
public sealed record RollbackEntry
{
    /// <summary>
    /// Each entry gets its own 32-character hex id without dashes by default.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public required string SessionId { get; init; }

    public string? Origin { get; init; }

    public required RollbackKind Kind { get; init; }

    public required string Target { get; init; }

    public string? Name { get; init; }

    public string? ValueKind { get; init; }

    /// <summary>
    /// Together with KeyCreated, tells an undo whether to restore OriginalValue or delete what the
    /// change added.
    /// </summary>
    public bool ExistedBefore { get; init; }

    public string? OriginalValue { get; init; }

    public string? NewValue { get; init; }

    public bool KeyCreated { get; init; }

    /// <summary>
    /// Captured when the entry is built, as a UTC offset time.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public string? LastFailure { get; init; }

    public string? ObsoleteReason { get; init; }
}

/// <summary>
/// Outcome of undoing one entry; ObsoleteReason is optional and set separately from the constructor
/// values.
/// </summary>
public sealed record RollbackEntryResult(RollbackEntry Entry, bool Success, string Message)
{
    public string? ObsoleteReason { get; init; }
}
