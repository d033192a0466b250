using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Network;

/// <summary>In-memory fake of the Windows registry: keys holding named values.</summary>
internal sealed class MemoryRegistry : IRegistryAccessor
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public void CreateKey(string keyPath) => _keys.TryAdd(keyPath, new(StringComparer.OrdinalIgnoreCase));

    public object? GetValue(string keyPath, string valueName)
        => _keys.TryGetValue(keyPath, out var values) && values.TryGetValue(valueName, out var value) ? value : null;

    public void SetValue(string keyPath, string valueName, object value)
    {
        CreateKey(keyPath);
        _keys[keyPath][valueName] = value;
    }

    public IReadOnlyList<string> GetValueNames(string keyPath)
        => _keys.TryGetValue(keyPath, out var values) ? values.Keys.ToList() : [];

    public IReadOnlyList<string> GetSubKeyNames(string keyPath) => [];

    public bool KeyExists(string keyPath) => _keys.ContainsKey(keyPath);

    public int DeleteKeyTree(string keyPath) => _keys.Remove(keyPath) ? 1 : 0;

    public bool DeleteValue(string keyPath, string valueName)
        => _keys.TryGetValue(keyPath, out var values) && values.Remove(valueName);

    public Task<string> ExportKeyAsync(string keyPath, string outputFilePath, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public Task<bool> ImportRegFileAsync(string regFilePath, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public IReadOnlyList<RegistrySearchResult> SearchKeys(string rootKeyPath, string searchPattern) => [];
}
