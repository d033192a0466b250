/*
 * Disposable handle to a launched process: await its exit, read ExitCode, or kill it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZo.Services.Uninstaller;

internal interface ILaunchedProcess : IDisposable
{
    int ExitCode { get; }

    Task WaitForExitAsync(CancellationToken cancellationToken);

    void Kill();
}
