/*
 * Abstracts registry access by key path. It covers reading, writing and listing values and
 * subkeys, checking and deleting keys and values, exporting a key to a file, importing a .reg
 * file, and searching under a root key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace JaldeZo.Core.Interfaces;

public interface IRegistryAccessor
{
    object? GetValue(string keyPath, string valueName);
    void SetValue(string keyPath, string valueName, object value);
    IReadOnlyList<string> GetValueNames(string keyPath);
    IReadOnlyList<string> GetSubKeyNames(string keyPath);
    bool KeyExists(string keyPath);
    int DeleteKeyTree(string keyPath);
    bool DeleteValue(string keyPath, string valueName);
    Task<string> ExportKeyAsync(string keyPath, string outputFilePath, CancellationToken cancellationToken = default);
    Task<bool> ImportRegFileAsync(string regFilePath, CancellationToken cancellationToken = default);
    IReadOnlyList<RegistrySearchResult> SearchKeys(string rootKeyPath, string searchPattern);
    /// <summary>
    /// The default returns null, so the kind is unknown unless an implementation overrides this.
    /// </summary>
    RegistryValueKind? GetValueKind(string keyPath, string valueName) => null;
    /// <summary>
    /// The default ignores kind and forwards to the three-argument SetValue, so the stored type is
    /// whatever that overload chooses.
    /// </summary>
    void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind)
        => SetValue(keyPath, valueName, value);
}
