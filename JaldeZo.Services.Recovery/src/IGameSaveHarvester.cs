/*
 * Contract for harvesting into a target directory, returning a UserDataBackupResult; one overload
 * adds a sensitive-data acknowledgement flag.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

public interface IGameSaveHarvester
{
    Task<UserDataBackupResult> HarvestAsync(string targetDirectory, CancellationToken cancellationToken = default);
    Task<UserDataBackupResult> HarvestAsync(string targetDirectory, bool acknowledgeSensitiveData, CancellationToken cancellationToken = default);
}
