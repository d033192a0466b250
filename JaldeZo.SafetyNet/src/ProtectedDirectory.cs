using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.SafetyNet;

/// <summary>
/// Asegura la ACL de las carpetas de estado de JaldeZo.
///
/// El motor de políticas corre como Administrador. El journal, las
/// quarantine y las claves CustomFile guardan dentro waypoints de rollback;
/// una DLL que se cuele en el proceso elevado puede abusar de ellos. La
/// mitigación es ACL + verificación de rutas en el restore (defense in depth).
///
/// La carpeta queda con herencia rota y (OI)(CI)F sólo para los trustees de
/// la ACL (SYSTEM y Administrators por defecto). Una carpeta existente sin
/// esa ACL se repara en caliente.
/// </summary>
public static class ProtectedDirectory
{
    /// <summary>
    /// Shared SID for TrySetOwner; the owner is always Administrators, whatever trustees the ACL
    /// lists.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Asegura la carpeta para el cliente estándar desatendido: ACL estricta
    /// SYSTEM y Administrators.
    /// No lanza por fallos de ACL (avisa por Trace).
    /// </summary>
    public static ProtectedDirectoryResult EnsureSecure(string path)
    {
        // Default trustees are SYSTEM and Administrators; the overload taking an ACL stays
        // internal.
        return EnsureSecure(path, ProtectedAcl.Default);
    }

    /// <summary>
    /// Asegura la ACL de un archivo ya existente, con el mismo contrato de
    /// trustee que la carpeta. No lo crea (<see cref="ProtectedDirectoryStatus.Failed"/>
    /// si no existe).
    /// </summary>
    public static ProtectedDirectoryResult EnsureFileSecure(string filePath)
    {
        return EnsureFileSecure(filePath, ProtectedAcl.Default);
    }

    /// <summary>
    /// ¿Está la carpeta exigiendo ACL (herencia rota y sólo trustees de confianza)?
    /// Estricto (SYSTEM + Administrators).
    /// </summary>
    public static bool IsSecure(string path)
    {
        return IsSecure(path, ProtectedAcl.Default);
    }

    /// <summary>
    /// Never throws for the listed I/O, access, argument or platform errors; they become Failed
    /// with the message. Other exception types still propagate.
    /// </summary>
    internal static ProtectedDirectoryResult EnsureSecure(string path, ProtectedAcl acl)
    {
        // Off Windows nothing is touched and the result is Unsupported, not Failed.
        if (!OperatingSystem.IsWindows())
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Unsupported, null);
        }

        try
        {
            return EnsureDirectoryCore(path, acl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or ArgumentException or NotSupportedException)
        {
            Trace.TraceWarning($"No se pudo asegurar la ACL de '{path}': {ex.Message}");
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Same contract as EnsureSecure, but a missing file gives Failed instead of being created.
    /// </summary>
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
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or ArgumentException or NotSupportedException)
        {
            Trace.TraceWarning($"No se pudo asegurar la ACL del archivo '{filePath}': {ex.Message}");
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Returns false on non-Windows, on a missing folder and on I/O or access errors, so a check
    /// that cannot be made reads as not secure.
    /// </summary>
    internal static bool IsSecure(string path, ProtectedAcl acl)
    {
        try
        {
            return OperatingSystem.IsWindows() && Directory.Exists(path) &&
                   IsSecureSecurity(new DirectoryInfo(path).GetAccessControl(), acl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>ACL de carpeta: herencia rota y control total heredable sólo para los trustees.</summary>
    [SupportedOSPlatform("windows")]
    internal static DirectorySecurity BuildDirectorySecurity(ProtectedAcl acl)
    {
        var security = new DirectorySecurity();
        // Breaking inheritance without keeping inherited rules leaves only the trustee rules added
        // below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        foreach (SecurityIdentifier sid in acl.TrusteeSids.Select(s => new SecurityIdentifier(s)))
        {
            // ContainerInherit plus ObjectInherit makes new subfolders and files under the
            // protected folder inherit the same trustee-only rules.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>ACL de archivo: herencia rota y control total sólo para los trustees.</summary>
    [SupportedOSPlatform("windows")]
    internal static FileSecurity BuildFileSecurity(ProtectedAcl acl)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        foreach (SecurityIdentifier sid in acl.TrusteeSids.Select(s => new SecurityIdentifier(s)))
        {
            // Files have no children, so no inheritance flags are needed here.
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>Herencia rota y toda regla Allow concedida a un trustee de confianza.</summary>
    [SupportedOSPlatform("windows")]
    internal static bool IsSecureSecurity(FileSystemSecurity security, ProtectedAcl acl)
    {
        // An unprotected ACL counts as insecure even when every rule is trusted, because a parent
        // could later grant more through inheritance.
        if (!security.AreAccessRulesProtected)
        {
            return false;
        }

        // Only Allow rules are checked, so Deny rules never make a folder insecure. An ACL with no
        // Allow rules at all passes, because All is true on an empty set.
        return security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Where(r => r.AccessControlType == AccessControlType.Allow)
            .All(r => acl.IsTrusted(r.IdentityReference.Value));
    }

    [SupportedOSPlatform("windows")]
    private static ProtectedDirectoryResult EnsureDirectoryCore(string path, ProtectedAcl acl)
    {
        // Missing folder: the parents are created with default permissions and only the leaf gets
        // the strict ACL.
        if (!Directory.Exists(path))
        {
            // The trailing separators are trimmed first so that GetDirectoryName returns the real
            // parent. A root path has a null parent and is skipped.
            string? parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Se crea ya con la ACL: no hay ventana con permisos heredados.
            new DirectoryInfo(path).Create(BuildDirectorySecurity(acl));
            TrySetOwner(new DirectoryInfo(path));
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Secured, null);
        }

        var info = new DirectoryInfo(path);
        if (IsSecureSecurity(info.GetAccessControl(), acl))
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.AlreadySecure, null);
        }

        // The repair replaces the whole ACL, so any extra rule on an existing folder is dropped,
        // trusted or not.
        info.SetAccessControl(BuildDirectorySecurity(acl));
        TrySetOwner(info);
        return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Repaired, null);
    }

    [SupportedOSPlatform("windows")]
    private static ProtectedDirectoryResult EnsureFileCore(string filePath, ProtectedAcl acl)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Failed, "El archivo no existe.");
        }

        // Files are only reported as already secure or repaired; their owner is left unchanged,
        // unlike folders.
        if (IsSecureSecurity(info.GetAccessControl(), acl))
        {
            return new ProtectedDirectoryResult(ProtectedDirectoryStatus.AlreadySecure, null);
        }

        info.SetAccessControl(BuildFileSecurity(acl));
        return new ProtectedDirectoryResult(ProtectedDirectoryStatus.Repaired, null);
    }

    /// <summary>Intenta fijar Administrators como propietario; un fallo sólo se registra.</summary>
    [SupportedOSPlatform("windows")]
    private static void TrySetOwner(DirectoryInfo info)
    {
        try
        {
            // Only the Owner section is read and written back, so the rules just applied are left
            // unchanged.
            DirectorySecurity security = info.GetAccessControl(AccessControlSections.Owner);
            security.SetOwner(AdminsSid);
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceInformation($"No se pudo fijar Administrators como propietario de '{info.FullName}': {ex.Message}");
        }
    }
}
