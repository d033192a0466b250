/*
 * Implements IDirectoryAclStore as a stateless singleton. Each of its methods wraps a single
 * Directory or DirectoryInfo call, so callers can check, create, secure and inspect a directory
 * through the interface.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using JaldeZo.Core.Security;

namespace JaldeZo.Infrastructure.Update;

/// <summary>
/// Accede al directorio protegido mediante extensiones tipadas del BCL, sin P/Invoke.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class NtfsDirectoryAclStore : IDirectoryAclStore
{
    public static readonly NtfsDirectoryAclStore Instance = new();

    private NtfsDirectoryAclStore()
    {
    }

    public bool Exists(string path) => Directory.Exists(path);

    /// <summary>
    /// Reads the attributes of the path entry itself, so a junction or symbolic link is reported
    /// rather than followed.
    /// </summary>
    public bool IsReparsePoint(string path) => new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);

    public void Create(string path, DirectorySecurity security) => new DirectoryInfo(path).Create(security);

    public void Apply(string path, DirectorySecurity security) => new DirectoryInfo(path).SetAccessControl(security);

    public FileSystemSecurity Read(string path) => new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
}
