using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Barrido de residuos del registro tras una desinstalación. Lee exclusivamente a través de
/// <see cref="IRegistryAccessor"/>; no hay P/Invoke a la API del registro. Solo
/// <em>identifica</em> claves candidatas (del editor, de la app y de sus GUID); nunca borra.
///
/// Recorre SOFTWARE (vista WOW6432Node incluida), los árboles Uninstall y
/// HKCU\SOFTWARE\Classes\CLSID por los GUID del producto; el matching lo decide
/// <see cref="ResidualMatcher"/> y la denylist <see cref="RegistryKeyGuard"/>, que no se amplía:
/// no se toma SOFTWARE\&lt;Editor&gt; entero ni contenedores compartidos (Policies, Classes, Microsoft).
/// </summary>
public sealed class RegistryResidualScanner(IRegistryAccessor registryAccessor) : IRegistryResidualScanner, IRegistryResidualQueryScanner
{
    private readonly IRegistryAccessor _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));

    private static readonly string[] SoftwareRoots =
    {
        "HKCU\\SOFTWARE",
        "HKLM\\SOFTWARE",
        "HKLM\\SOFTWARE\\WOW6432Node",
    };

    private static readonly string[] UninstallRoots =
    {
        "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
        "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
    };

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ScanResidualKeysAsync(
        string appName,
        string? vendor = null,
        IEnumerable<string>? guids = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(appName))
        {
            throw new ArgumentException("Application name cannot be empty.", nameof(appName));
        }

        // Blank GUIDs are dropped here; the publisher is passed on, but the install location is
        // left null.
        List<string> normalizedGuids = [.. (guids ?? []).Where(g => !string.IsNullOrWhiteSpace(g))];
        return ScanAsync(new ResidualQuery(appName, vendor, null, normalizedGuids), cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> ScanAsync(ResidualQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Registry reads are blocking, so the scan runs on the thread pool. The HashSet removes
        // duplicates found by more than one root.
        return Task.Run(() => Scan(query, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<string> Scan(ResidualQuery query, CancellationToken cancellationToken)
    {
        var matcher = new ResidualMatcher(query.AppName, query.Publisher, query.InstallLocation, query.Guids);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string root in SoftwareRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ScanSoftwareRoot(root, matcher, query.Guids, found, cancellationToken);
        }

        foreach (string root in UninstallRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ScanUninstallRoot(root, matcher, query.Guids, found, cancellationToken);
        }

        AddClsidKeys(query.Guids, found, cancellationToken);

        return [.. found];
    }

    // Una carpeta no protegida de SOFTWARE entra si lleva el nombre de la app; si es la
    // carpeta del editor, se recorren sus hijos un nivel y solo se eligen los que llevan el
    // nombre de la app y pueden borrarse.
    private void ScanSoftwareRoot(
        string root, ResidualMatcher matcher, IReadOnlyList<string> guids,
        HashSet<string> found, CancellationToken ct)
    {
        // A null result from the accessor, for example a missing root, counts as having no
        // subkeys.
        foreach (string subKey in _registryAccessor.GetSubKeyNames(root) ?? [])
        {
            ct.ThrowIfCancellationRequested();
            string path = root + "\\" + subKey;
            // The guard runs before matching, so a key named like the app inside a shared
            // container is never added.
            if (RegistryKeyGuard.IsProtected(path))
            {
                continue;
            }

            if (matcher.IsNameMatch(subKey))
            {
                found.Add(path);
            }
            else if (matcher.IsPublisherFolder(subKey))
            {
                // Only one level is searched: grandchildren of the publisher folder are never
                // examined.
                AddPublisherChildren(path, matcher, guids, found);
            }
        }
    }

    private void AddPublisherChildren(
        string publisherPath, ResidualMatcher matcher, IReadOnlyList<string> guids, HashSet<string> found)
    {
        foreach (string subKey in _registryAccessor.GetSubKeyNames(publisherPath) ?? [])
        {
            string path = publisherPath + "\\" + subKey;
            if (matcher.IsNameMatch(subKey) && RegistryKeyGuard.IsDeletable(path, guids))
            {
                found.Add(path);
            }
        }
    }

    // Uninstall: una entrada borrable es de la app si su nombre de clave es uno de sus GUID o
    // lleva su nombre, si su DisplayName lleva el nombre de la app o si su InstallLocation es
    // exactamente la de la app.
    private void ScanUninstallRoot(
        string root, ResidualMatcher matcher, IReadOnlyList<string> guids,
        HashSet<string> found, CancellationToken ct)
    {
        foreach (string subKey in _registryAccessor.GetSubKeyNames(root) ?? [])
        {
            ct.ThrowIfCancellationRequested();
            string path = root + "\\" + subKey;
            // The deletability check comes first, so the values of entries that cannot be deleted
            // are never read.
            if (RegistryKeyGuard.IsDeletable(path, guids) && IsOwnUninstallEntry(path, subKey, matcher))
            {
                found.Add(path);
            }
        }
    }

    private bool IsOwnUninstallEntry(string path, string subKey, ResidualMatcher matcher)
    {
        if (matcher.IsGuid(subKey) || matcher.IsNameMatch(subKey))
        {
            return true;
        }

        // DisplayName is read only when the key name itself did not match.
        if (matcher.IsNameMatch(_registryAccessor.GetValue(path, "DisplayName")?.ToString()))
        {
            return true;
        }

        return matcher.IsInstallLocation(_registryAccessor.GetValue(path, "InstallLocation")?.ToString());
    }

    // HKCU\SOFTWARE\Classes\CLSID: la clave exacta {GUID} de cada GUID del producto, si existe.
    private void AddClsidKeys(
        IReadOnlyList<string> guids, HashSet<string> found, CancellationToken ct)
    {
        // Braces are trimmed and added back, so "{G}" and "G" probe the same key "{G}".
        foreach (string guid in guids.Select(g => g.Trim().Trim('{', '}')).Where(g => g.Length > 0))
        {
            ct.ThrowIfCancellationRequested();
            string path = "HKCU\\SOFTWARE\\Classes\\CLSID\\{" + guid + "}";
            if (_registryAccessor.KeyExists(path) && RegistryKeyGuard.IsDeletable(path, guids))
            {
                found.Add(path);
            }
        }
    }
}
