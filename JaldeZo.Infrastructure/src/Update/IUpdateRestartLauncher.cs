/*
 * Declares a try-style launch that takes a process id to wait for and reports failure through
 * false plus an out error message.
 */
namespace JaldeZo.Infrastructure.Update;

public interface IUpdateRestartLauncher
{
    bool TryStart(
        int processIdToWait,
        string targetExecutable,
        IReadOnlyList<string> backupsToDelete,
        string workDirectory,
        out string? error);
}
