/*
 * Opens a path through shell execution and reports either success or the exception message.
 * Success only means the start call returned: the started process is not waited on. Exceptions
 * outside the three caught types propagate to the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>Abre programas con el shell de Windows (como un doble clic).</summary>
public sealed class ProcessProgramLauncher : IProgramLauncher
{
    /// <inheritdoc />
    public bool TryLaunch(string path, out string error)
    {
        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            error = ex.Message;
            return false;
        }
    }
}
