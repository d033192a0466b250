/*
 * Contract for a journal of changes with a current session id. Entries are recorded, then listed
 * as pending for an optional session. They can be rolled back all at once, by origin or by
 * session, or discarded by entry id.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IRollbackJournal
{
    string CurrentSessionId { get; }
    Task RecordAsync(RollbackEntry entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RollbackEntry>> GetPendingAsync(string? sessionId = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RollbackEntryResult>> RollbackAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RollbackEntryResult>> RollbackOriginAsync(string origin, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a single int rather than per-entry results.
    /// </summary>
    Task<int> DiscardAsync(IReadOnlyCollection<string> entryIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RollbackEntryResult>> RollbackSessionAsync(string sessionId, CancellationToken cancellationToken = default);
}
