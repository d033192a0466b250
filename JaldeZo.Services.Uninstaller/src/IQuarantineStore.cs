/*
 * Moves a path into a quarantine folder under a unique prefix; the returned QuarantineEntry is
 * what RestoreAsync later takes to restore it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZo.Services.Uninstaller;

public interface IQuarantineStore
{
    Task<QuarantineEntry> MoveAsync(string originalPath, string quarantineFolder, string uniquePrefix, CancellationToken cancellationToken = default);

    Task RestoreAsync(QuarantineEntry entry, CancellationToken cancellationToken = default);
}
