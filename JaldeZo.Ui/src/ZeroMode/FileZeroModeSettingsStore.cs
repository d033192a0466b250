/*
 * Reads and writes Modo Cero settings as a JSON file, by default under a JaldeZo folder in the
 * common application data folder. Load and TrySave take the same lock, so on one instance a load
 * never overlaps a save. Both directions go through Validate, so what is saved obeys the same key
 * filtering, lowercasing, limits and wait range as what is loaded. Load falls back to empty
 * settings rather than throwing, while TrySave reports failure through its error message.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>JSON store in the shared ProgramData folder.</summary>
public sealed class FileZeroModeSettingsStore : IZeroModeSettingsStore
{
    public const string FileName = "zeromode-settings.json";

    /// <summary>
    /// Files over 256 KiB are never parsed; Load returns empty settings instead.
    /// </summary>
    private const int MaxFileBytes = 256 * 1024;
    /// <summary>
    /// Caps the protection map and the reopen list separately, at 2000 entries each.
    /// </summary>
    private const int MaxEntries = 2000;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly JaldeZo.Core.Interfaces.IProtectedStateStore? _protector;
    private readonly object _lock = new();

    public FileZeroModeSettingsStore(string? path = null, JaldeZo.Core.Interfaces.IProtectedStateStore? protector = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JaldeZo", FileName);
        _protector = protector;
    }

    public ZeroModeSettings Load()
    {
        lock (_lock)
        {
            try
            {
                var info = new FileInfo(_path);
                // When a protector is supplied and EnsureFileSecure returns false, the file is
                // treated as absent and is not read.
                if (!info.Exists || info.Length > MaxFileBytes || (_protector is not null && !_protector.EnsureFileSecure(_path)))
                {
                    return ZeroModeSettings.Empty;
                }

                var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path, Encoding.UTF8), Json);
                return dto is null ? ZeroModeSettings.Empty : Validate(dto);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // Only I/O, access, JSON and not-supported errors become empty settings; any other
                // exception escapes to the caller.
                return ZeroModeSettings.Empty;
            }
        }
    }

    public bool TrySave(ZeroModeSettings settings, out string error)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_lock)
        {
            string? tempPath = null;
            try
            {
                var directory = Path.GetDirectoryName(_path)!;
                if (_protector is not null && !_protector.EnsureDirectorySecure(directory))
                {
                    throw new IOException("No se pudo asegurar la carpeta de estado: " + directory);
                }

                Directory.CreateDirectory(directory);
                // Converting to a Dto, validating and converting back normalizes the settings
                // before they are written; for example, WaitSeconds 300 is saved as the default
                // value.
                var dto = ToDto(Validate(ToDto(settings)));
                // The unique temp name sits in the same folder as the target, so the finished file
                // is moved into place only after the write completes.
                tempPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tempPath, JsonSerializer.Serialize(dto, Json), new UTF8Encoding(false));
                File.Move(tempPath, _path, true);
                // Clearing the path tells the finally block there is no temp file left to delete.
                tempPath = null;
                _protector?.EnsureFileSecure(_path);
                error = null!;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // Removes a temp file left behind by a failed write or move; delete errors are
                // swallowed so the original error is the one returned.
                if (tempPath is not null)
                {
                    try { File.Delete(tempPath); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    private static Dto ToDto(ZeroModeSettings s) => new(
        s.ProtectionOverrides.ToDictionary(k => k.Key, k => k.Value),
        [.. s.ReopenPaths],
        s.WaitSeconds);

    private static ZeroModeSettings Validate(Dto dto)
    {
        var overrides = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Invalid keys are dropped before the 2000 cap applies, and lowercasing then merges case
        // variants, so "C:\A.exe" and "c:\a.exe" become one entry whose value comes from whichever
        // is enumerated last.
        foreach (var entry in (dto.Protection ?? []).Where(k => IsKey(k.Key)).Take(MaxEntries))
        {
            overrides[entry.Key.ToLowerInvariant()] = entry.Value;
        }

        // Entries are filtered, lowercased, deduplicated and then capped, so the array holds at
        // most 2000 distinct lowercase paths.
        var reopen = (dto.Reopen ?? [])
            .Where(IsKey)
            .Select(p => p.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxEntries)
            .ToArray();

        // Values 1 through 120 are kept; 0 or 121, for example, fall back to the default.
        var wait = dto.WaitSeconds is >= 1 and <= 120 ? dto.WaitSeconds : ZeroModeSettings.DefaultWaitSeconds;
        return new ZeroModeSettings(overrides, reopen, wait);
    }

    /// <summary>
    /// NormalizePath is used only as a validity test; its normalized result is discarded, and the
    /// stored key is the lowercased input.
    /// </summary>
    private static bool IsKey(string key) => ProgramKeys.NormalizePath(key) is not null;

    /// <summary>
    /// With the camelCase policy, these serialize as "protection", "reopen" and "waitSeconds".
    /// </summary>
    private sealed record Dto(Dictionary<string, bool>? Protection, List<string>? Reopen, int WaitSeconds);
}
