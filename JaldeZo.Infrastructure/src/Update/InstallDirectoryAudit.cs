/*
 * Decides whether a directory's access rules let any identity other than local system, built-in
 * administrators or the SID in TrustedInstallerSid write to it, and builds the warning text shown
 * when they do. The string overload reads the directory's access section and passes it to the
 * rule-based overload.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.Infrastructure.Update;

/// <summary>Detecta instalaciones escribibles por no administradores.</summary>
[SupportedOSPlatform("windows")]
public static class InstallDirectoryAudit
{
    /// <summary>
    /// A rule carrying any one of these rights counts as write access. A rule granting only read or
    /// execute rights does not.
    /// </summary>
    private const FileSystemRights WriteRights = FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    public static string BuildWarning(string installDirectory) =>
        $"ADVERTENCIA: el directorio de instalación '{installDirectory}' concede escritura a "
            + "usuarios sin privilegios de administrador. Un proceso sin elevar podría sustituir el "
            + "ejecutable actualizado o sus DLL; se recomienda instalar JaldeZo en Program Files.";

    public static bool GrantsWriteToNonAdmins(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);

        // A rule counts when it allows access, applies to the object itself rather than only to
        // children, carries a write right and names an unprivileged identity. Both explicit and
        // inherited rules are read, as SecurityIdentifier so that IsPrivileged can compare SIDs.
        return security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Where(rule => rule.AccessControlType == AccessControlType.Allow)
            .Where(rule => !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
            .Where(rule => (rule.FileSystemRights & WriteRights) != 0)
            .Any(rule => !IsPrivileged(rule.IdentityReference));
    }

    public static bool GrantsWriteToNonAdmins(string directory) =>
        GrantsWriteToNonAdmins(new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Access));

    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// An identity that is not a SecurityIdentifier counts as unprivileged, so a rule naming it
    /// still triggers the warning.
    /// </summary>
    private static bool IsPrivileged(IdentityReference identity) =>
        identity is SecurityIdentifier sid && (
            sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || sid.Value == TrustedInstallerSid);
}
