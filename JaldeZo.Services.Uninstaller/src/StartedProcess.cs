/*
 * Wraps a native process handle so callers can wait asynchronously for the process to exit, read
 * its exit code or terminate it. The handle is owned here and closed by Dispose, so the other
 * members must run before Dispose.
 */
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// A process started by <see cref="ShellTokenNative"/>, held by its native handle.
/// </summary>
internal sealed class StartedProcess : ILaunchedProcess
{
    private readonly SafeProcessHandle _handle;

    public StartedProcess(SafeProcessHandle handle) => _handle = handle;

    /// <summary>
    /// The native exit code is unsigned, and unchecked keeps its bit pattern, so 0xC0000005 reads
    /// as -1073741819. If the native call fails, the property throws instead.
    /// </summary>
    public int ExitCode => ShellTokenNative.GetExitCodeProcess(_handle, out var code)
        ? unchecked((int)code)
        : throw new InvalidOperationException("No se pudo leer el código de salida del desinstalador.");

    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the wait and cancellation
        // callbacks that complete this source.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Disposing this wrapper leaves _handle open.
        using var waitHandle = new ProcessWaitHandle(_handle);
        var registration = ThreadPool.RegisterWaitForSingleObject(
            waitHandle, (_, _) => exited.TrySetResult(), null, Timeout.Infinite, executeOnlyOnce: true);
        try
        {
            // Exit or cancellation completes the task, whichever comes first, and the later TrySet
            // call does nothing. A canceled token surfaces here as OperationCanceledException.
            using (cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken)))
                await exited.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on both exit and cancellation, so the pool stops waiting before the using above
            // disposes waitHandle.
            registration.Unregister(null);
        }
    }

    public void Kill()
    {
        // An already exited process refuses termination; that is only logged.
        if (!ShellTokenNative.TerminateProcess(_handle, 1))
            Trace.TraceWarning("No se pudo terminar el desinstalador.");
    }

    public void Dispose() => _handle.Dispose();

    /// <summary>Waits on the process handle without taking ownership of it.</summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        public ProcessWaitHandle(SafeProcessHandle handle)
            => SafeWaitHandle = new SafeWaitHandle(handle.DangerousGetHandle(), ownsHandle: false);
    }
}
