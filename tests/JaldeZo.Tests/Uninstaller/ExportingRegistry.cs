/*
 * Wraps a FakeRegistry so that keys can round-trip through a .reg-like text file. Every registry
 * call except SearchKeys goes to Inner. Export writes the matching keys as text lines, and import
 * replays those lines into Inner through SetValue.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Uninstaller;

/// <summary>
/// <see cref="FakeRegistry"/> whose export writes a .reg file (key headers and string values)
/// and whose import puts those keys back, as <c>reg export/import</c> do.
/// </summary>
public sealed class ExportingRegistry : IRegistryAccessor
{
    public FakeRegistry Inner { get; } = new();

    public object? GetValue(string keyPath, string valueName) => Inner.GetValue(keyPath, valueName);
    public void SetValue(string keyPath, string valueName, object value) => Inner.SetValue(keyPath, valueName, value);
    public IReadOnlyList<string> GetValueNames(string keyPath) => Inner.GetValueNames(keyPath);
    public IReadOnlyList<string> GetSubKeyNames(string keyPath) => Inner.GetSubKeyNames(keyPath);
    public bool KeyExists(string keyPath) => Inner.KeyExists(keyPath);
    public int DeleteKeyTree(string keyPath) => Inner.DeleteKeyTree(keyPath);
    public bool DeleteValue(string keyPath, string valueName) => Inner.DeleteValue(keyPath, valueName);
    /// <summary>
    /// Key search always finds nothing here.
    /// </summary>
    public IReadOnlyList<RegistrySearchResult> SearchKeys(string rootKeyPath, string searchPattern) => [];

    public async Task<string> ExportKeyAsync(string keyPath, string outputFilePath, CancellationToken cancellationToken = default)
    {
        // Takes every key whose path starts with keyPath, ignoring case and including subkeys.
        // Each key becomes a [path] header followed by one "name"="value" line per value, with
        // each value in its string form.
        var lines = Inner.Keys.Where(k => k.Key.StartsWith(keyPath, StringComparison.OrdinalIgnoreCase))
            .SelectMany(k => new[] { $"[{k.Key}]" }.Concat(k.Value.Select(v => $"\"{v.Key}\"=\"{v.Value}\"")));
        await File.WriteAllLinesAsync(outputFilePath, lines, cancellationToken);
        return outputFilePath;
    }

    public async Task<bool> ImportRegFileAsync(string regFilePath, CancellationToken cancellationToken = default)
    {
        // Holds the last [header] seen; value lines that come before any header are skipped.
        string? key = null;
        foreach (var line in await File.ReadAllLinesAsync(regFilePath, cancellationToken))
        {
            // A value line must split into exactly two parts on "=", so ""="other" becomes an
            // empty name with the value other; every value comes back as a string.
            if (line.StartsWith('[')) key = line[1..^1];
            else if (key is not null && line.Split("\"=\"") is [var name, var value]) SetValue(key, name.Trim('"'), value.Trim('"'));
        }

        // Reports success whatever the file contained.
        return true;
    }
}
