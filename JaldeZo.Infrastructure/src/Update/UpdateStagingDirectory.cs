namespace JaldeZo.Infrastructure.Update;

using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// Directorio privilegiado donde se descarga y procesa cada paquete de actualización: se prepara en
/// <see cref="DefaultRoot"/>, se purgan los intentos antiguos con <see cref="PurgeStaleAttempts"/>, y se
/// vigila con <see cref="EnsureSecure(string)"/> y <see cref="Verify(string)"/> antes y después de usarlo.
/// </summary>
/// <remarks>
/// <para>
/// Se protege con una ACL explícita y sin herencia que solo concede acceso a <c>SYSTEM</c> y al grupo de
/// <c>Administradores</c>, para que un usuario estándar del mismo equipo no pueda sustituir un paquete que
/// después se instala con una cuenta privilegiada. Se rechazan los reparse points, y se protegen tanto el
/// directorio como su padre (<c>%ProgramData%\JaldeZo</c>).
/// </para>
/// <para>
/// El acceso al sistema de archivos pasa por <see cref="IDirectoryAclStore"/> para poder simularlo en
/// pruebas.
/// </para>
/// </remarks>
public static class UpdateStagingDirectory
{
    /// <summary>Destino absoluto por defecto del componente.</summary>
    /// <remarks>
    /// Los reparse points de la ruta no se comprueban al armarla, sino después con
    /// <c>SecureOne</c>/<c>VerifyOne</c>.
    /// </remarks>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JaldeZo",
        "updates");

    /// <summary>Mensaje común de los fallos de protección o de verificación del directorio.</summary>
    private const string NotProtectedMessage =
        "El directorio de actualizaciones no está protegido (solo SYSTEM y Administradores); se cancela la actualización.";

    /// <summary>
    /// SID de la cuenta <c>SYSTEM</c>, construido por tipo conocido y no por nombre de cuenta.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static readonly SecurityIdentifier SystemSid =
        new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>
    /// SID del grupo integrado de <c>Administradores</c>, construido por tipo conocido y no por nombre de
    /// cuenta.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static readonly SecurityIdentifier AdminsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Construye la seguridad que deja el directorio accesible solo a <c>SYSTEM</c> y a
    /// <c>Administradores</c>, con control total heredado por subdirectorios y archivos.
    /// </summary>
    /// <remarks>
    /// Sin herencia del padre y sin regla alguna para el usuario estándar.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public static DirectorySecurity BuildSecurity()
    {
        DirectorySecurity security = new();

        // Protecting the ACL and discarding inherited rules means no ACE from the parent (for
        // example, Users read access) is kept.
        security.SetAccessRuleProtection(
            isProtected: true, preserveInheritance: false);

        // Propiedad del grupo de Administradores
        security.SetOwner(AdminsSid);

        foreach (SecurityIdentifier sid in new[] { SystemSid, AdminsSid })
        {
            // ContainerInherit together with ObjectInherit gives subfolders and files the same two
            // rules, so extracted packages inherit the restriction.
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    /// <summary><see langword="true"/> si la seguridad no está unida al padre y solo incluye a <c>SYSTEM</c> y <c>Administradores</c>.</summary>
    /// <remarks>
    /// Se exige que las reglas no hereden del padre, que el propietario sea <c>SYSTEM</c> o
    /// <c>Administradores</c> y que toda regla de permiso sea de uno de ellos.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public static bool IsTrusted(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);

        // Ownership is checked as well, because an owner outside the allowed set could rewrite the
        // DACL even without an explicit rule.
        if (!security.AreAccessRulesProtected
            || !IsTrustedSid(security.GetOwner(typeof(SecurityIdentifier))))
        {
            return false;
        }

        // Only Allow rules are checked; Deny rules can only narrow access, so their presence does
        // not make the folder less restricted.
        return security
            .GetAccessRules(includeExplicit: true, includeInherited: true,
                targetType: typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Where(r => r.AccessControlType == AccessControlType.Allow)
            .All(r => IsTrustedSid(r.IdentityReference));
    }

    /// <summary>Crea o ajusta el directorio sobre un sistema de archivos de producción.</summary>
    /// <inheritdoc cref="EnsureSecure(string, IDirectoryAclStore)"/>
    [SupportedOSPlatform("windows")]
    public static void EnsureSecure(string root)
    {
        EnsureSecure(root, NtfsDirectoryAclStore.Instance);
    }

    /// <summary>
    /// Crea o ajusta el árbol de actualizaciones, rechazando los reparse points y dejándolo accesible
    /// solo a <c>SYSTEM</c> y <c>Administradores</c>, y luego lo da por útil solo si al releerlo se
    /// confirma.
    /// </summary>
    /// <remarks>
    /// Primero el padre y después <paramref name="root"/>; cada uno se vuelve a leer tras ajustarlo.
    /// </remarks>
    /// <param name="root">Directorio de trabajo; se normaliza con <see cref="Path.GetFullPath(string)"/>.</param>
    /// <param name="store">Acceso al sistema de archivos, abstraído para poderse simular en pruebas.</param>
    [SupportedOSPlatform("windows")]
    internal static void EnsureSecure(string root, IDirectoryAclStore store)
    {
        string full = Path.GetFullPath(root);
        string parent = RequireParent(full);

        // The parent is secured and verified before the root, so nobody without privileges can
        // replace the updates folder from the parent while it is being prepared.
        SecureOne(parent, store);
        VerifyOne(parent, store);

        SecureOne(full, store);
        // Verify rereads the parent as well, so the final check covers both levels together.
        Verify(full, store);
    }

    /// <summary>Comprueba el directorio con el sistema de archivos de producción.</summary>
    /// <inheritdoc cref="Verify(string, IDirectoryAclStore)"/>
    [SupportedOSPlatform("windows")]
    public static void Verify(string root)
    {
        Verify(root, NtfsDirectoryAclStore.Instance);
    }

    /// <summary>
    /// Relee el directorio y su padre, lanzando <see cref="UpdateSecurityException"/> si alguno falta, es
    /// un reparse point o no está protegido solo a <c>SYSTEM</c> y <c>Administradores</c>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void Verify(string root, IDirectoryAclStore store)
    {
        string full = Path.GetFullPath(root);

        VerifyOne(RequireParent(full), store);
        VerifyOne(full, store);
    }

    /// <summary>
    /// Borra los subdirectorios de intentos anteriores creados antes de <paramref name="olderThanUtc"/>.
    /// </summary>
    /// <param name="root">Directorio de trabajo.</param>
    /// <param name="olderThanUtc">Fecha de creación (UTC) por debajo de la cual se borra un intento.</param>
    /// <returns>Número de intentos borrados; 0 si el directorio no existe, es un enlace o no se pudo leer.</returns>
    public static int PurgeStaleAttempts(string root, DateTime olderThanUtc)
    {
        try
        {
            DirectoryInfo directory = new(Path.GetFullPath(root));
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return 0;
            }

            // Only direct children are filtered by creation time; the root itself is never
            // deleted.
            return directory.EnumerateDirectories()
                .Where(child => child.CreationTimeUtc < olderThanUtc)
                .Count(TryDeleteAttempt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                "JaldeZo updater: no se pudieron limpiar intentos anteriores en '" + root + "': " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Borra un intento anterior; si es un enlace, solo se quita el enlace y no lo que hay detrás.
    /// </summary>
    private static bool TryDeleteAttempt(DirectoryInfo attempt)
    {
        try
        {
            bool isLink = attempt.Attributes.HasFlag(FileAttributes.ReparsePoint);
            // For a reparse point, only the link is removed (non-recursive), so the tree it points
            // to is never deleted.
            attempt.Delete(!isLink);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                "JaldeZo updater: no se pudo borrar el intento anterior '" + attempt.FullName + "': " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// El padre de <paramref name="full"/>; en la raíz de una unidad no lo hay y se rechaza.
    /// </summary>
    /// <param name="full">Directorio ya normalizado.</param>
    /// <exception cref="UpdateSecurityException"><paramref name="full"/> es la raíz de una unidad.</exception>
    private static string RequireParent(string full)
    {
        // GetDirectoryName returns null only for a root such as "C:\"; without a parent, it cannot
        // be secured first.
        return Path.GetDirectoryName(full)
            ?? throw new UpdateSecurityException(
                "El directorio de actualizaciones no puede ser la raíz de una unidad.");
    }

    /// <summary>Deja un directorio accesible solo a <c>SYSTEM</c> y <c>Administradores</c>, creándolo si no existe.</summary>
    /// <param name="directory">Directorio a ajustar.</param>
    /// <param name="store">Acceso al sistema de archivos.</param>
    /// <exception cref="UpdateSecurityException">No se ha podido dejar el directorio accesible solo a <c>SYSTEM</c> y <c>Administradores</c>.</exception>
    [SupportedOSPlatform("windows")]
    private static void SecureOne(string directory, IDirectoryAclStore store)
    {
        try
        {
            // An existing link is rejected before the ACL is applied, so SetAccessControl never
            // follows it to another location.
            RejectReparsePoint(directory, store);

            if (!store.Exists(directory))
            {
                // Creating with the security already set leaves no window in which the folder
                // exists with inherited permissions.
                store.Create(directory, BuildSecurity());
            }

            // Apply runs even right after Create, which also fixes the ACL of a folder that
            // already existed with broader permissions.
            store.Apply(directory, BuildSecurity());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            // ArgumentException is also turned into a security failure, so an invalid path aborts
            // with the same exception type.
            throw new UpdateSecurityException(
                "No se pudo proteger el directorio de actualizaciones: " + ex.Message);
        }
    }

    /// <summary>
    /// Comprueba que un directorio existe, no es un reparse point y está protegido solo a <c>SYSTEM</c> y
    /// <c>Administradores</c>.
    /// </summary>
    /// <param name="directory">Directorio a vigilar.</param>
    /// <param name="store">Acceso al sistema de archivos.</param>
    /// <exception cref="UpdateSecurityException">El directorio no está protegido o no se pudo leer.</exception>
    [SupportedOSPlatform("windows")]
    private static void VerifyOne(string directory, IDirectoryAclStore store)
    {
        try
        {
            // A missing folder, a link, or a broader ACL all raise the same message; errors while
            // reading are caught as well, so failures are never silently treated as success.
            if (!store.Exists(directory)
                || store.IsReparsePoint(directory)
                || !IsTrusted(store.Read(directory)))
            {
                throw new UpdateSecurityException(NotProtectedMessage);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            throw new UpdateSecurityException(NotProtectedMessage + " " + ex.Message);
        }
    }

    /// <summary>
    /// Evita que un reparse point redirija la protección a otra ruta.
    /// </summary>
    /// <remarks>Solo se comprueba si <paramref name="directory"/> ya existe.</remarks>
    /// <param name="directory">Directorio a comprobar.</param>
    /// <param name="store">Acceso al sistema de archivos.</param>
    /// <exception cref="UpdateSecurityException">El directorio es un reparse point.</exception>
    [SupportedOSPlatform("windows")]
    private static void RejectReparsePoint(string directory, IDirectoryAclStore store)
    {
        if (store.Exists(directory) && store.IsReparsePoint(directory))
        {
            throw new UpdateSecurityException(
                "El directorio de actualizaciones (o su carpeta padre) es un enlace; se cancela por seguridad.");
        }
    }

    /// <summary>Comprueba un solo SID.</summary>
    /// <param name="identity">SID a comprobar.</param>
    /// <returns><c>true</c> si es <c>SYSTEM</c> o <c>Administradores</c>.</returns>
    [SupportedOSPlatform("windows")]
    private static bool IsTrustedSid(IdentityReference identity)
    {
        // Comparison is by SID, never by account name, so a local account or group with a matching
        // name does not count.
        return identity is SecurityIdentifier sid
            && (sid.Equals(SystemSid) || sid.Equals(AdminsSid));
    }
}
