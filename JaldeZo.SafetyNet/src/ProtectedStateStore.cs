/*
 * Adapts ProtectedDirectory to IProtectedStateStore, reducing each call to its result's
 * IsProtected flag under the default SYSTEM and Administrators ACL.
 */
using JaldeZo.Core.Interfaces;

namespace JaldeZo.SafetyNet;

/// <summary>
/// Adaptador de producción de <see cref="IProtectedStateStore"/>.
/// </summary>
public sealed class ProtectedStateStore : IProtectedStateStore
{
    public bool EnsureDirectorySecure(string directoryPath)
    {
        return ProtectedDirectory.EnsureSecure(directoryPath).IsProtected;
    }

    public bool EnsureFileSecure(string filePath)
    {
        // A missing file is never created here; it yields Failed.
        return ProtectedDirectory.EnsureFileSecure(filePath).IsProtected;
    }
}
