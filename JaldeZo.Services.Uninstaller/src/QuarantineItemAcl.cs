using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Restablece la ACL de un ítem de cuarentena (o recién restaurado) a la heredada: en el ítem y
/// en todo su árbol se retiran las reglas explícitas y se reactiva la herencia desde la carpeta
/// que lo contiene. Opcionalmente fija Administrators como propietario, para que el propietario
/// implícito del ítem tampoco confiera acceso. Los puntos de reanálisis no se tocan.
/// </summary>
internal static class QuarantineItemAcl
{
    /// <summary>
    /// Restablece la ACL del ítem. Best-effort: un fallo no anula la operación
    /// (que ya consiguió mover el ítem) y lo señala el <c>Trace</c>.
    /// </summary>
    public static void ResetToInherited(string path, bool makeAdministratorsOwner)
    {
        // Non-Windows hosts skip the reset silently, since the ACL types used below exist only on
        // Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // A path that is not an existing directory is treated as a file; if it no longer exists,
        // the failure is caught and traced in ResetTree.
        FileSystemInfo info = Directory.Exists(path)
            ? new DirectoryInfo(path)
            : new FileInfo(path);

        ResetTree(info, makeAdministratorsOwner);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ResetTree(FileSystemInfo info, bool makeAdministratorsOwner)
    {
        try
        {
            // Nunca se modifica la ACL del destino de un punto de reanálisis, que podría
            // apuntar fuera del árbol del ítem.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                System.Diagnostics.Trace.TraceWarning(
                    "Cuarentena: no se modifica la ACL del punto de reanálisis '" + info.FullName + "'.");
                return;
            }

            // The item's own ACL is reset before its children are walked, so each child inherits
            // from a parent that already inherits.
            ResetOne(info, makeAdministratorsOwner);

            if (info is DirectoryInfo dir)
            {
                // Each child has its own try/catch in ResetTree, so one failing entry does not
                // stop its siblings from being reset.
                foreach (FileSystemInfo child in dir.EnumerateFileSystemInfos())
                {
                    ResetTree(child, makeAdministratorsOwner);
                }
            }
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or ArgumentException or NotSupportedException or InvalidOperationException or SystemException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Cuarentena: no se pudo restablecer la ACL de '" + info.FullName + "': " + ex.Message);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ResetOne(FileSystemInfo info, bool makeAdministratorsOwner)
    {
        if (info is DirectoryInfo directory)
        {
            // Only the Access section is read and written here, so owner and group are left alone
            // unless TrySetAdministratorsOwner changes them.
            DirectorySecurity security = directory.GetAccessControl(AccessControlSections.Access);
            StripExplicitRules(security);
            directory.SetAccessControl(security);
        }
        else
        {
            FileInfo file = (FileInfo)info;
            FileSecurity security = file.GetAccessControl(AccessControlSections.Access);
            StripExplicitRules(security);
            file.SetAccessControl(security);
        }

        if (makeAdministratorsOwner)
        {
            TrySetAdministratorsOwner(info);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void StripExplicitRules(FileSystemSecurity security)
    {
        // The explicit rules are copied to a list first, because removing rules while enumerating
        // the live collection would change it mid-loop.
        List<FileSystemAccessRule> explicitRules = security
            .GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .ToList();

        foreach (FileSystemAccessRule rule in explicitRules)
        {
            security.RemoveAccessRuleSpecific(rule);
        }

        // Se reactiva la herencia: el ítem queda solo con las reglas heredadas de su carpeta.
        security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void TrySetAdministratorsOwner(FileSystemInfo info)
    {
        // Built from the well-known SID rather than a name, so it resolves the same on localized
        // systems.
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);
        try
        {
            if (info is DirectoryInfo directory)
            {
                DirectorySecurity security = directory.GetAccessControl(AccessControlSections.Owner);
                security.SetOwner(administrators);
                directory.SetAccessControl(security);
            }
            else
            {
                var file = (FileInfo)info;
                FileSecurity security = file.GetAccessControl(AccessControlSections.Owner);
                security.SetOwner(administrators);
                file.SetAccessControl(security);
            }
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            // Failing to set the owner only gives an informational trace; the ACL reset has
            // already been applied.
            System.Diagnostics.Trace.TraceInformation(
                "Cuarentena: no se pudo fijar Administrators como propietario de '" + info.FullName + "': " + ex.Message);
        }
    }
}
