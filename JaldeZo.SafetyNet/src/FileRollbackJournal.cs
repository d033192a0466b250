using System.Diagnostics;
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Infrastructure;

namespace JaldeZo.SafetyNet;

/// <summary>
/// Journal de cambios reversibles guardado en <c>%ProgramData%\JaldeZo\journal\journal.json</c>.
/// </summary>
/// <remarks>
/// <para>
/// Cada entrada se persiste antes de volver de <see cref="RecordAsync"/> (temporal + reemplazo), así
/// que sobrevive a un cierre o a un reinicio. La carpeta se asegura con la ACL estricta de
/// <see cref="IProtectedStateStore"/> cuando se proporciona.
/// </para>
/// <para>
/// Las reversiones van de la más reciente a la más antigua a través de <see cref="RollbackExecutor"/>.
/// Una entrada restaurada sale del journal; una fallida se queda con <see cref="RollbackEntry.LastFailure"/>
/// para reintentarla, y una obsoleta se queda con <see cref="RollbackEntry.ObsoleteReason"/> hasta que el
/// usuario la descarta. Todas las operaciones se serializan con un único cerrojo.
/// </para>
/// </remarks>
public sealed class FileRollbackJournal : IRollbackJournal
{
    private const string FileName = "journal.json";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly RollbackExecutor _executor;
    private readonly IProtectedStateStore? _protector;
    private readonly string _directory;
    private readonly string _path;
    private List<RollbackEntry>? _entries;

    /// <param name="directory">Carpeta del journal; por defecto <c>%ProgramData%\JaldeZo\journal</c>.
    /// Su subcarpeta <c>backups</c> es la única raíz desde la que se restauran archivos.</param>
    public FileRollbackJournal(
        IProcessRunner processRunner,
        IRegistryAccessor registry,
        RollbackExtraPairs? extraPairs = null,
        IProtectedStateStore? protector = null,
        string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JaldeZo", "journal");
        _path = Path.Combine(_directory, FileName);
        _protector = protector;
        _executor = new RollbackExecutor(processRunner, registry, [Path.Combine(_directory, "backups")], extraPairs);
    }

    /// <inheritdoc />
    public string CurrentSessionId { get; } = Guid.NewGuid().ToString("N");

    /// <inheritdoc />
    public async Task RecordAsync(RollbackEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<RollbackEntry> entries = await LoadAsync(cancellationToken).ConfigureAwait(false);
            await SaveAsync([.. entries, entry], cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RollbackEntry>> GetPendingAsync(string? sessionId = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Record order, oldest first.
            return (await LoadAsync(cancellationToken).ConfigureAwait(false))
                .Where(e => sessionId is null || e.SessionId == sessionId)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<RollbackEntryResult>> RollbackAllAsync(CancellationToken cancellationToken = default)
        => RollbackWhereAsync(_ => true, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<RollbackEntryResult>> RollbackOriginAsync(string origin, CancellationToken cancellationToken = default)
        => RollbackWhereAsync(e => string.Equals(e.Origin, origin, StringComparison.Ordinal), cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<RollbackEntryResult>> RollbackSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        => RollbackWhereAsync(e => e.SessionId == sessionId, cancellationToken);

    /// <inheritdoc />
    public async Task<int> DiscardAsync(IReadOnlyCollection<string> entryIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entryIds);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<RollbackEntry> entries = await LoadAsync(cancellationToken).ConfigureAwait(false);
            List<RollbackEntry> kept = entries.Where(e => !entryIds.Contains(e.Id)).ToList();
            if (kept.Count != entries.Count)
            {
                await SaveAsync(kept, cancellationToken).ConfigureAwait(false);
            }

            return entries.Count - kept.Count;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<RollbackEntryResult>> RollbackWhereAsync(
        Func<RollbackEntry, bool> selector, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<RollbackEntry> entries = await LoadAsync(ct).ConfigureAwait(false);
            var results = new List<RollbackEntryResult>();
            var remaining = new List<RollbackEntry>(entries);
            try
            {
                // Newest first, so a value changed twice ends at its first captured state.
                foreach (RollbackEntry entry in entries.Where(selector).Reverse())
                {
                    RollbackEntryResult result = await _executor.ExecuteAsync(entry, ct).ConfigureAwait(false);
                    results.Add(result);
                    int index = remaining.IndexOf(entry);
                    if (result.Success)
                    {
                        remaining.RemoveAt(index);
                    }
                    else
                    {
                        remaining[index] = result.ObsoleteReason is not null
                            ? entry with { ObsoleteReason = result.ObsoleteReason, LastFailure = null }
                            : entry with { LastFailure = result.Message };
                    }
                }
            }
            finally
            {
                // What was undone before a cancellation is still written down.
                if (results.Count > 0)
                {
                    await SaveAsync(remaining, CancellationToken.None).ConfigureAwait(false);
                }
            }

            return results;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<RollbackEntry>> LoadAsync(CancellationToken ct)
    {
        if (_entries is not null)
        {
            return _entries;
        }

        if (!File.Exists(_path))
        {
            return _entries = [];
        }

        try
        {
            await using FileStream stream = File.OpenRead(_path);
            return _entries = await JsonSerializer.DeserializeAsync<List<RollbackEntry>>(stream, cancellationToken: ct)
                .ConfigureAwait(false) ?? [];
        }
        catch (JsonException ex)
        {
            // Un journal ilegible se aparta en lugar de bloquear cada cambio posterior.
            string aside = _path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            Trace.TraceWarning($"JaldeZo journal ilegible, apartado en '{aside}': {ex.Message}");
            File.Move(_path, aside, overwrite: true);
            return _entries = [];
        }
    }

    private async Task SaveAsync(List<RollbackEntry> entries, CancellationToken ct)
    {
        if (_protector is not null && !_protector.EnsureDirectorySecure(_directory))
        {
            throw new IOException("No se pudo asegurar la ACL de la carpeta del journal: " + _directory);
        }

        await AtomicFile.WriteAllBytesAsync(_path, JsonSerializer.SerializeToUtf8Bytes(entries), ct).ConfigureAwait(false);

        // The in-memory copy changes only once the file holds the same list.
        _entries = entries;
    }
}
