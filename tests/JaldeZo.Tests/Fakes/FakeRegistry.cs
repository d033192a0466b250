/*
 * In-memory IRegistryAccessor for tests. Each key path maps to its own table of values. Subkeys
 * are only longer stored paths, and key and value names ignore case. Export, import and search do
 * no work. The value kind is inferred from the stored value's CLR type.
 */
using JaldeZo.Core.Interfaces;
using Microsoft.Win32;

namespace JaldeZo.Tests.Fakes;

/// <summary>In-memory registry for tests: keys are case-insensitive paths, values live in dictionaries.</summary>
public sealed class FakeRegistry : IRegistryAccessor
{
    /// <summary>
    /// Public, so tests can seed or inspect keys directly. A key exists only once it has a table,
    /// either from SetValue or from a test adding one.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when either the key or the value is missing.
    /// </summary>
    public object? GetValue(string keyPath, string valueName) =>
        Keys.TryGetValue(keyPath, out var values) && values.TryGetValue(valueName, out var value) ? value : null;

    public void SetValue(string keyPath, string valueName, object value)
    {
        // The first SetValue on a path creates the key, and its value table also ignores case.
        if (!Keys.TryGetValue(keyPath, out var values))
            Keys[keyPath] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        values[valueName] = value;
    }

    public IReadOnlyList<string> GetValueNames(string keyPath) =>
        Keys.TryGetValue(keyPath, out var values) ? values.Keys.ToList() : [];

    /// <summary>
    /// Derives direct child names from deeper stored paths. Stored paths A\B\C and A\B\D give one
    /// entry B under A. A child appears only if some path below it is stored.
    /// </summary>
    public IReadOnlyList<string> GetSubKeyNames(string keyPath) =>
        Keys.Keys.Where(k => k.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k[(keyPath.Length + 1)..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public bool KeyExists(string keyPath) => Keys.ContainsKey(keyPath);

    /// <summary>
    /// Removes the key and every stored path below it, and returns how many were removed. The
    /// matching paths are copied to a list first, because the dictionary cannot change while it is
    /// being enumerated.
    /// </summary>
    public int DeleteKeyTree(string keyPath) =>
        Keys.Keys.Where(k => k.Equals(keyPath, StringComparison.OrdinalIgnoreCase)
                             || k.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase))
            .ToList().Count(k => Keys.Remove(k));

    public bool DeleteValue(string keyPath, string valueName) =>
        Keys.TryGetValue(keyPath, out var values) && values.Remove(valueName);

    /// <summary>
    /// Writes nothing and returns the output path it was given.
    /// </summary>
    public Task<string> ExportKeyAsync(string keyPath, string outputFilePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(outputFilePath);

    /// <summary>
    /// Import always reports false.
    /// </summary>
    public Task<bool> ImportRegFileAsync(string regFilePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public IReadOnlyList<RegistrySearchResult> SearchKeys(string rootKeyPath, string searchPattern) => [];

    /// <summary>
    /// An int is DWord, a long QWord, a string array MultiString and a byte array Binary. Any other
    /// stored type is reported as String.
    /// </summary>
    public RegistryValueKind? GetValueKind(string keyPath, string valueName) => GetValue(keyPath, valueName) switch
    {
        null => null,
        int => RegistryValueKind.DWord,
        long => RegistryValueKind.QWord,
        string[] => RegistryValueKind.MultiString,
        byte[] => RegistryValueKind.Binary,
        _ => RegistryValueKind.String,
    };
}
