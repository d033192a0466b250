/*
 * Contract that runs a file with arguments under a timeout and a cancellation token, returning a
 * ProcessRunResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

public interface IUnelevatedProcessLauncher
{
    Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}
