/*
 * Builds a PathSecuritySnapshot for one path from its owner SID and all explicit and inherited
 * access rules. Each rule keeps its SID, rights, allow flag and inherit-only flag. A non-Windows
 * platform, a missing path or any caught exception returns Unreadable instead of throwing, so
 * callers see failures only through the snapshot's error.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Reads the owner and the DACL of a file or folder from Windows. Off Windows, or when the
/// object is missing or its ACL unreadable, the snapshot carries an error.
/// </summary>
public sealed class WindowsPathAclReader : IPathAclReader
{
    /// <inheritdoc />
    public PathSecuritySnapshot Read(string path, bool isDirectory)
    {
        // This check lets the Windows-only ReadWindows be reached only on Windows.
        if (!OperatingSystem.IsWindows())
            return PathSecuritySnapshot.Unreadable("Las ACL solo pueden leerse en Windows.");

        try
        {
            // Existence is checked for the requested kind, so a folder passed with isDirectory
            // false reads as missing.
            if (isDirectory ? !Directory.Exists(path) : !File.Exists(path))
                return PathSecuritySnapshot.Unreadable($"No existe: {path}");

            return ReadWindows(path, isDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or ArgumentException or NotSupportedException or IdentityNotMappedException)
        {
            return PathSecuritySnapshot.Unreadable(ex.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static PathSecuritySnapshot ReadWindows(string path, bool isDirectory)
    {
        FileSystemSecurity security = isDirectory
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();

        // Identities are translated to SecurityIdentifier, so each entry holds a SID string rather
        // than an account name. The rights cast keeps the raw bit mask unchanged.
        var entries = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(r => new PathAccessEntry(
                r.IdentityReference.Value,
                (PathRights)(int)r.FileSystemRights,
                r.AccessControlType == AccessControlType.Allow,
                r.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)))
            .ToArray();

        // When GetOwner returns null, the snapshot's owner SID is null.
        return new PathSecuritySnapshot(security.GetOwner(typeof(SecurityIdentifier))?.Value, entries);
    }
}
