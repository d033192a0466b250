/*
 * Creates or repairs a Windows directory or file so that its access list is cut off from parent
 * inheritance and grants full control only to the trustees of a ProtectedAcl. It also reports
 * whether the target was already secure, secured or repaired. The public overloads use
 * ProtectedAcl.Default. EnsureSecure and EnsureFileSecure return Unsupported off Windows and turn
 * expected I/O, permission and argument exceptions into Failed. The core methods check the current
 * security with IsSecureSecurity and rewrite it only when that check fails.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.Services.Uninstaller;

public static class ProtectedDirectory
{
    /// <summary>
    /// Owner applied by TrySetOwner; a null domain is accepted because this builtin SID does not
    /// depend on a domain.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public static ProtectedDirectoryResult EnsureSecure(string path)
        => EnsureSecure(path, ProtectedAcl.Default);

    internal static ProtectedDirectoryResult EnsureSecure(string path, ProtectedAcl acl)
    {
        // Off Windows nothing is touched and no message is returned, so callers can tell this
        // apart from Failed.
        if (!OperatingSystem.IsWindows())
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Unsupported, null);
        }

        try
        {
            return EnsureDirectoryCore(path, acl);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // The same message is logged and returned, so callers learn the reason without reading
            // the trace.
            Trace.TraceWarning($"No se pudo asegurar la ACL de '{path}': {ex.Message}");
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, ex.Message);
        }
    }

    public static ProtectedDirectoryResult EnsureFileSecure(string filePath)
        => EnsureFileSecure(filePath, ProtectedAcl.Default);

    internal static ProtectedDirectoryResult EnsureFileSecure(string filePath, ProtectedAcl acl)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Unsupported, null);
        }

        try
        {
            return EnsureFileCore(filePath, acl);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            Trace.TraceWarning($"No se pudo asegurar la ACL del archivo '{filePath}': {ex.Message}");
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, ex.Message);
        }
    }

    public static bool IsSecure(string path)
        => IsSecure(path, ProtectedAcl.Default);

    internal static bool IsSecure(string path, ProtectedAcl acl)
    {
        try
        {
            // Short-circuits to false off Windows or when the directory is missing, so a
            // nonexistent path reads as not secure instead of throwing; I/O and permission errors
            // while reading the ACL also give false.
            return OperatingSystem.IsWindows()
                && Directory.Exists(path)
                && IsSecureSecurity(new DirectoryInfo(path).GetAccessControl(), acl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    // Un directorio o archivo recién creado por un proceso elevado es propiedad de
    // Administrators aunque SetAccessRuleProtection corte la herencia del padre: en ProgramData el
    // DACL protegido que NNWD escribe ya implica owner-admin. Aun así se fija el owner de forma explícita
    // y best-effort para cerrar el hueco de la propiedad sin depender de la herencia implícita.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static DirectorySecurity BuildDirectorySecurity(ProtectedAcl acl)
    {
        var security = new DirectorySecurity();
        // Protects the DACL and drops inherited entries, leaving only the rules added below; this
        // is the first thing IsSecureSecurity checks.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Each trustee string is parsed as a SID; a malformed one throws ArgumentException, which
        // the EnsureSecure callers turn into Failed.
        foreach (var sid in acl.TrusteeSids.Select(s => new SecurityIdentifier(s)))
        {
            // ContainerInherit plus ObjectInherit with PropagationFlags.None applies each grant to
            // the directory and lets it flow to subfolders and files created beneath it.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static FileSecurity BuildFileSecurity(ProtectedAcl acl)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in acl.TrusteeSids.Select(s => new SecurityIdentifier(s)))
        {
            // A file has nothing to pass rights on to, so this rule carries no inheritance flags.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
        }

        return security;
    }

    // Secure exige DACL protegida y que toda ACE de acceso permitido pertenezca a un trustee admitido:
    // NNWD 4.5.1 repara una DACL heredada permisiva limpiando la herencia, y luego no debe conservarse
    // herencia abierta. Las ACEs de acceso denegado no se evalúan.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static bool IsSecureSecurity(FileSystemSecurity security, ProtectedAcl acl)
    {
        if (!security.AreAccessRulesProtected)
        {
            return false;
        }

        // Rules are read as SIDs so IsTrusted compares SID strings, not account names. With no
        // allow rules at all, All returns true and the object counts as secure. One allow rule for
        // an untrusted SID makes it false, and the caller repairs it.
        return security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Where(r => r.AccessControlType == AccessControlType.Allow)
            .All(r => acl.IsTrusted(r.IdentityReference.Value));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static ProtectedDirectoryResult EnsureDirectoryCore(string path, ProtectedAcl acl)
    {
        if (!Directory.Exists(path))
        {
            // The trailing separator is trimmed first, so "C:\Data\App\" gives the parent
            // "C:\Data" instead of "C:\Data\App".
            var parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(parent))
            {
                // Parents get ordinary inherited permissions; only the final directory receives
                // the protected ACL, which is passed in as it is created.
                Directory.CreateDirectory(parent);
            }

            new DirectoryInfo(path).Create(BuildDirectorySecurity(acl));
            // The owner is set after creation and after repair of directories, but EnsureFileCore
            // never sets it for files.
            TrySetOwner(new DirectoryInfo(path));
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Secured, null);
        }

        var info = new DirectoryInfo(path);
        // A directory that already passes keeps its DACL and owner unchanged.
        if (IsSecureSecurity(info.GetAccessControl(), acl))
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.AlreadySecure, null);
        }

        info.SetAccessControl(BuildDirectorySecurity(acl));
        TrySetOwner(info);
        return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Repaired, null);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static ProtectedDirectoryResult EnsureFileCore(string filePath, ProtectedAcl acl)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            // A missing file is not created; it is reported as Failed with a fixed message instead
            // of an exception.
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, "El archivo no existe.");
        }

        if (IsSecureSecurity(info.GetAccessControl(), acl))
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.AlreadySecure, null);
        }

        info.SetAccessControl(BuildFileSecurity(acl));
        return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Repaired, null);
    }

    // Best-effort: fijar Administrators como propietario. El SID de grupo builtin es independiente del
    // idioma y SetOwner puede ganar un SeTakeOwnership puntual si el runner no es propietario aún.
    // Un fallo aquí no invalida la verificación: la herencia del padre ya deja owner-admin.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void TrySetOwner(DirectoryInfo info)
    {
        try
        {
            // Only the owner section is read, so writing it back changes the owner without
            // rewriting the DACL just applied.
            var security = info.GetAccessControl(AccessControlSections.Owner);
            security.SetOwner(AdminsSid);
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Logged at information level only; the caller still returns Secured or Repaired.
            Trace.TraceInformation($"No se pudo fijar Administrators como propietario de '{info.FullName}': {ex.Message}");
        }
    }
}
