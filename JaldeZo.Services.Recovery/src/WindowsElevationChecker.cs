/*
 * Reports whether the current process runs in the Windows Administrator role; on any other OS it
 * answers false without calling Windows identity APIs.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Recovery;

/// <summary>Detects whether the current process has administrator privileges.</summary>
public sealed class WindowsElevationChecker : IElevationChecker
{
    /// <inheritdoc />
    public bool IsElevated()
    {
        // This guard lets the platform analyzer accept the call to the Windows-only helper below.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return IsElevatedWindows();
    }

    [SupportedOSPlatform("windows")]
    private static bool IsElevatedWindows()
    {
        // The identity holds a token handle, so it is disposed when the method returns.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // IsInRole checks the groups in the current process token for the built-in Administrators
        // group.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
