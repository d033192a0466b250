/*
 * Turns DISM text output and its exit code into typed results; component cleanup also takes a
 * resetBase flag.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface IDismOutputParser
{
    RepairOperationResult ParseScanHealth(string output, int exitCode = 0);
    RepairOperationResult ParseRestoreHealth(string output, int exitCode = 0);
    ComponentCleanupResult ParseComponentCleanup(string output, bool resetBase = false, int exitCode = 0);
}
