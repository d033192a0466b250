using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Denylist de seguridad para el barrido de residuos del registro. El residuo real de una
/// aplicación es, casi siempre, su propio subárbol <c>SOFTWARE\&lt;Editor&gt;\&lt;App&gt;</c>,
/// así que la barrera no decide qué borrar sino qué no tocar nunca: las raíces de cualquier
/// colmena, todo lo que queda fuera de SOFTWARE y los contenedores compartidos entre editores.
/// Política pura y determinista.
///
/// Excepciones acotadas (<see cref="IsDeletable"/>): los hijos directos de
/// <c>SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall</c> y, bajo
/// HKCU\SOFTWARE\Classes\CLSID, solo las claves de los GUID declarados por el producto.
/// Todo lo demás conserva la denylist intacta.
/// </summary>
public static class RegistryKeyGuard
{
    // Hijos de SOFTWARE que jamás se borran: contenedores compartidos entre todo lo instalado.
    private static readonly HashSet<string> ProtectedSoftwareChildren = new(StringComparer.OrdinalIgnoreCase)
    {
        "Classes", // asociaciones de archivo/ProgID globales del shell: guarda absoluta
        "Policies",
        "Microsoft",
        "Clients", // contenedor compartido de los registros StartMenuInternet: borrar sus claves vacías rompería navegación y correo entre aplicaciones
        "RegisteredApplications",
        "ODBC",
        "WOW6432Node",
    };

    /// <summary>
    /// These are segments 2 to 5 after the hive and SOFTWARE, giving an Uninstall child 7 segments
    /// in all.
    /// </summary>
    private static readonly string[] UninstallSuffix =
    {
        "Microsoft", "Windows", "CurrentVersion", "Uninstall",
    };

    /// <summary>
    /// True si la clave está en la denylist y no puede borrarse ni siquiera previa confirmación
    /// del usuario: raíces de colmena, claves fuera de SOFTWARE, SOFTWARE mismo y cualquier
    /// descendiente de los contenedores protegidos.
    /// </summary>
    public static bool IsProtected(string? keyPath)
    {
        List<string> segments = Split(keyPath);
        // A null, blank or unrecognized path has 0 segments, so it is protected. "HKLM\SOFTWARE"
        // has 2 segments, so it is protected too.
        if (segments.Count <= 2)
        {
            return true; // raíz de colmena (sola o con un único hijo de primer nivel)
        }

        List<string> s = StripWow(segments);
        // The check runs after WOW folding, so "HKLM\SOFTWARE\WOW6432Node\X" is judged as
        // "HKLM\SOFTWARE\X".
        if (s.Count < 2 || !s[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase))
        {
            return true; // fuera de SOFTWARE: nunca forma parte del barrido
        }

        // A protected first-level child also protects all of its descendants, because only s[2] is
        // tested.
        return s.Count == 2 || ProtectedSoftwareChildren.Contains(s[2]);
    }

    /// <summary>
    /// True si la clave puede borrarse: no está protegida, o es un hijo directo del árbol
    /// Uninstall, o es la clave exacta de uno de <paramref name="allowedClsidGuids"/> bajo
    /// HKCU\SOFTWARE\Classes\CLSID.
    /// </summary>
    public static bool IsDeletable(string? keyPath, IEnumerable<string>? allowedClsidGuids = null)
    {
        if (!IsProtected(keyPath))
        {
            return true;
        }

        List<string> s = StripWow(Split(keyPath));
        // The exceptions are checked only for protected keys, and only on the WOW-folded segments.
        // This also admits the 32-bit Uninstall children.
        return IsDirectUninstallChild(s) || IsAllowedClsid(s, allowedClsidGuids);
    }

    private static bool IsDirectUninstallChild(List<string> segments)
    {
        // 2 + 4 + 1 = 7 segments: the hive, SOFTWARE, the four suffix parts and exactly one child.
        // Deeper keys under an entry stay protected.
        return segments.Count == 2 + UninstallSuffix.Length + 1 &&
               segments[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
               UninstallSuffix.Select((s, i) => segments[2 + i].Equals(s, StringComparison.OrdinalIgnoreCase)).All(x => x);
    }

    private static bool IsAllowedClsid(List<string> segments, IEnumerable<string>? allowedGuids)
    {
        // Only HKCU CLSID keys are admitted; the same GUID under HKLM stays protected.
        if (allowedGuids is null || segments.Count != 5 || !segments[0].Equals("HKCU", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        bool shape = segments[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
                     segments[2].Equals("Classes", StringComparison.OrdinalIgnoreCase) &&
                     segments[3].Equals("CLSID", StringComparison.OrdinalIgnoreCase);
        string candidate = ResidualMatcher.NormalizeGuid(segments[4]);
        // Both sides are normalized, so "{ABC}" and "abc" match. An empty candidate never matches
        // even if the list holds blanks.
        return shape && candidate.Length > 0 && allowedGuids.Select(ResidualMatcher.NormalizeGuid).Contains(candidate);
    }

    // Pliega la vista SOFTWARE\WOW6432Node sobre SOFTWARE, de modo que la denylist se aplica
    // por igual a la vista de 32 bits y a la nativa.
    private static List<string> StripWow(List<string> segments) =>
        segments.Count >= 3 &&
        segments[1].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) &&
        segments[2].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)
            ? segments.Where((_, i) => i != 2).ToList()
            : segments;

    private static List<string> Split(string? keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
        {
            return new List<string>();
        }

        // Long hive names are shortened before splitting, so both spellings give the same
        // segments. Doubled backslashes collapse through RemoveEmptyEntries.
        List<string> segments = keyPath.Trim()
            .Replace("HKEY_LOCAL_MACHINE", "HKLM", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_CURRENT_USER", "HKCU", StringComparison.OrdinalIgnoreCase)
            .Split('\\', StringSplitOptions.RemoveEmptyEntries).ToList();

        if (segments.Count > 0 &&
            !segments[0].Equals("HKLM", StringComparison.OrdinalIgnoreCase) &&
            !segments[0].Equals("HKCU", StringComparison.OrdinalIgnoreCase))
        {
            segments.Clear(); // colmena no reconocida: se trata como sin segmentos (protegida)
        }

        return segments;
    }
}
