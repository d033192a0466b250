/*
 * Lists startup entries, toggles one on or off with a bool result, and rates impact synchronously
 * from a command and an optional publisher.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IStartupManagerService
{
    Task<IReadOnlyList<StartupEntry>> GetAllStartupEntriesAsync(CancellationToken cancellationToken = default);
    Task<bool> ToggleStartupEntryAsync(StartupEntry entry, bool enable, CancellationToken cancellationToken = default);
    StartupImpact CalculateImpact(string command, string? publisher = null);
}
