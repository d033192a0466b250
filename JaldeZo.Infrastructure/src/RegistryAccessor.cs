/*
 * Reads, writes, deletes and searches registry values through Microsoft.Win32 keys addressed by
 * strings of the form "ROOT\sub\path". Exporting and importing are handed to reg.exe through the
 * injected process runner. Every path goes through SplitKeyPath and GetRootKey, which maps the
 * root name to a base hive in the default view. Each public method opens and disposes its own
 * keys, and the runner is the only state the instance keeps.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Infrastructure;

/// <summary>
/// Windows Registry accessor for reading, writing, searching, and managing registry values.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryAccessor : IRegistryAccessor
{
    /// <summary>
    /// Used only by ExportKeyAsync and ImportRegFileAsync.
    /// </summary>
    private readonly IProcessRunner _processRunner;

    public RegistryAccessor(IProcessRunner processRunner)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    }

    public object? GetValue(string keyPath, string valueName)
    {
        // OpenKey gives null for an unknown root or a missing subkey, so a missing key reads as a
        // null value.
        using var key = OpenKey(keyPath, writable: false);
        return key?.GetValue(valueName);
    }

    public void SetValue(string keyPath, string valueName, object value)
    {
        WriteValue(keyPath, valueName, value, null);
    }

    public void SetValue(string keyPath, string valueName, object value, RegistryValueKind kind)
    {
        WriteValue(keyPath, valueName, value, kind);
    }

    public RegistryValueKind? GetValueKind(string keyPath, string valueName)
    {
        using var key = OpenKey(keyPath, writable: false);
        // Returns null first, because RegistryKey.GetValueKind throws when the name is absent. The
        // name check ignores case, as the registry does.
        if (key is null || !Array.Exists(key.GetValueNames(), n => string.Equals(n, valueName, StringComparison.OrdinalIgnoreCase)))
            return null;
        return key.GetValueKind(valueName);
    }

    /// <summary>
    /// Writing creates any missing subkeys along the path. With no kind given, SetValue infers the
    /// registry type from the value's runtime type.
    /// </summary>
    private static void WriteValue(string keyPath, string valueName, object value, RegistryValueKind? kind)
    {
        var (rootName, subPath) = SplitKeyPath(keyPath);

        using var rootKey = GetRootKey(rootName);
        if (rootKey is null)
            throw new InvalidOperationException($"Invalid root key: {rootName}");

        // Without a subkey path the value is written on the root key itself.
        using var targetKey = string.IsNullOrEmpty(subPath)
            ? rootKey
            : rootKey.CreateSubKey(subPath, writable: true);

        if (targetKey is null)
            throw new InvalidOperationException($"Failed to open or create registry subkey: {subPath}");

        if (kind.HasValue)
            targetKey.SetValue(valueName, value, kind.Value);
        else
            targetKey.SetValue(valueName, value);
    }

    public IReadOnlyList<string> GetValueNames(string keyPath)
    {
        using var key = OpenKey(keyPath, writable: false);
        // A missing key yields an empty list rather than null.
        return key?.GetValueNames() ?? Array.Empty<string>();
    }

    public IReadOnlyList<string> GetSubKeyNames(string keyPath)
    {
        using var key = OpenKey(keyPath, writable: false);
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }

    public bool KeyExists(string keyPath)
    {
        using var key = OpenKey(keyPath, writable: false);
        return key is not null;
    }

    public int DeleteKeyTree(string keyPath)
    {
        var (rootName, subPath) = SplitKeyPath(keyPath);
        using var rootKey = GetRootKey(rootName);
        // A bare root or a whitespace subpath returns 0, so a whole hive is never deleted.
        if (rootKey is null || string.IsNullOrWhiteSpace(subPath)) return 0;
        // Counted before deletion, since the tree no longer exists afterwards.
        var count = CountKeysRecursive(rootKey, subPath);
        rootKey.DeleteSubKeyTree(subPath, throwOnMissingSubKey: false);
        return count;
    }

    public bool DeleteValue(string keyPath, string valueName)
    {
        var (rootName, subPath) = SplitKeyPath(keyPath);
        using var rootKey = GetRootKey(rootName);
        // A bare root returns false, so values are never deleted directly on a hive.
        if (rootKey is null || string.IsNullOrWhiteSpace(subPath)) return false;
        using var key = rootKey.OpenSubKey(subPath, writable: true);
        if (key is null) return false;
        // Returns true whenever the key opened, even if the value did not exist.
        key.DeleteValue(valueName, throwOnMissingValue: false);
        return true;
    }

    public async Task<string> ExportKeyAsync(string keyPath, string outputFilePath, CancellationToken cancellationToken = default)
    {
        // "/y" lets reg.exe overwrite an existing output file without prompting. The run has a
        // 30-second limit.
        var command = $"export {QuoteArgument(keyPath)} {QuoteArgument(outputFilePath)} /y";
        var result = await _processRunner.RunAsync("reg.exe", command, TimeSpan.FromSeconds(30), cancellationToken: cancellationToken);

        if (!result.IsSuccess)
            throw new InvalidOperationException($"Failed to export registry key {keyPath}: {result.StandardError}");

        return outputFilePath;
    }

    public async Task<bool> ImportRegFileAsync(string regFilePath, CancellationToken cancellationToken = default)
    {
        var command = $"import {QuoteArgument(regFilePath)}";
        var result = await _processRunner.RunAsync("reg.exe", command, TimeSpan.FromSeconds(30), cancellationToken: cancellationToken);
        // Unlike export, a failed import is reported as false rather than thrown.
        return result.IsSuccess;
    }

    // Quotes a single command-line argument so that embedded quotes and trailing backslashes stay literal.
    private static string QuoteArgument(string? value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes are held back until the next character is known. Before a quote they are
            // doubled plus one to escape it. For example, a\"b becomes a\\\"b. Before any other
            // character they stay as they are.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote. For example,
        // C:\dir\ becomes "C:\dir\\".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    public IReadOnlyList<RegistrySearchResult> SearchKeys(string rootKeyPath, string searchPattern)
    {
        var results = new List<RegistrySearchResult>();
        if (string.IsNullOrWhiteSpace(searchPattern))
            return results;

        using var rootKey = OpenKey(rootKeyPath, writable: false);
        if (rootKey is null)
            return results;

        // The pattern is lowercased once here. Each name is lowercased in turn, giving a
        // case-insensitive substring match.
        SearchKeysRecursive(rootKey, rootKeyPath, searchPattern.ToLowerInvariant(), results);
        return results;
    }

    /// <summary>
    /// Walks depth first. A key's name match is followed by all matches inside it, and the current
    /// key's own values are checked only after all its subkeys. One value can add both a ValueName
    /// and a ValueData result.
    /// </summary>
    private void SearchKeysRecursive(RegistryKey currentKey, string currentPath, string pattern, List<RegistrySearchResult> results)
    {
        // 1. Check subkey names
        if (currentKey.GetSubKeyNames() is var subKeys)
        {
            foreach (var subKeyName in subKeys)
            {
                var subKeyPath = currentPath + "\\" + subKeyName;
                if (subKeyName.ToLowerInvariant().Contains(pattern))
                {
                    results.Add(new RegistrySearchResult(subKeyPath, null, null, RegistryMatchType.KeyName));
                }

                // Only a SecurityException is caught. When a subkey cannot be opened, it and its
                // whole subtree are skipped, but its name was still matched above.
                try
                {
                    using var subKey = currentKey.OpenSubKey(subKeyName);
                    if (subKey is not null)
                    {
                        SearchKeysRecursive(subKey, subKeyPath, pattern, results);
                    }
                }
                catch (System.Security.SecurityException) { } // Access denied
            }
        }

        // 2. Check values
        var valueNames = currentKey.GetValueNames();
        foreach (var valueName in valueNames)
        {
            if (valueName.ToLowerInvariant().Contains(pattern))
            {
                var value = currentKey.GetValue(valueName);
                // A ValueName result holds the raw value object, while a ValueData result holds
                // its string form.
                results.Add(new RegistrySearchResult(currentPath, valueName, value, RegistryMatchType.ValueName));
            }

            var valueData = currentKey.GetValue(valueName)?.ToString();
            if (valueData is not null && valueData.ToLowerInvariant().Contains(pattern))
            {
                results.Add(new RegistrySearchResult(currentPath, valueName, valueData, RegistryMatchType.ValueData));
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown root or a subkey that does not open. For a bare root the base
    /// key itself is returned, and the caller disposes it.
    /// </summary>
    private static RegistryKey? OpenKey(string fullPath, bool writable)
    {
        var (rootName, subPath) = SplitKeyPath(fullPath);
        var rootKey = GetRootKey(rootName);
        if (rootKey is null) return null;

        if (string.IsNullOrEmpty(subPath))
            return rootKey;

        try
        {
            return rootKey.OpenSubKey(subPath, writable);
        }
        finally
        {
            // The base key is released here in every case. The caller then owns only the subkey it
            // received.
            rootKey.Dispose();
        }
    }

    /// <summary>
    /// Splits at the first backslash only. "HKLM\Software\X" gives ("HKLM", "Software\X"), and
    /// "HKCU" or "HKCU\" gives an empty subpath.
    /// </summary>
    private static (string root, string sub) SplitKeyPath(string fullPath)
    {
        var slashIndex = fullPath.IndexOf('\\');
        if (slashIndex == -1)
            return (fullPath, string.Empty);

        return (fullPath[..slashIndex], fullPath[(slashIndex + 1)..]);
    }

    private static RegistryKey? GetRootKey(string rootName)
    {
        // Short and long hive names match in any case. RegistryView.Default opens the view
        // matching the process's own bitness. Any other name gives null.
        return rootName.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default),
            "HKCU" or "HKEY_CURRENT_USER" => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default),
            "HKCR" or "HKEY_CLASSES_ROOT" => RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default),
            "HKEY_USERS" or "HKU" => RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default),
            "HKCC" or "HKEY_CURRENT_CONFIG" => RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Default),
            _ => null
        };
    }

    /// <summary>
    /// Counts the key itself plus every descendant, opening each child relative to its parent. A
    /// key with children A and B, where A has one child, gives 1 + 2 + 1 = 4. A missing key counts
    /// 0.
    /// </summary>
    private static int CountKeysRecursive(RegistryKey rootKey, string subPath)
    {
        using var key = rootKey.OpenSubKey(subPath);
        if (key is null) return 0;

        var count = 1;
        foreach (var subKeyName in key.GetSubKeyNames())
        {
            count += CountKeysRecursive(key, subKeyName);
        }
        return count;
    }
}
