using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// UserAssist registry analyzer that decodes Windows Start Menu execution tracking entries.
/// Parses binary entries containing execution count and timestamp.
/// Uses ROT13 (via Caesar shift +13) to turn entry names back into recognizable paths (Crome/Chrome corrected).
/// </summary>
public sealed class UserAssistAnalyzer : IUserAssistAnalyzer
{
    /// <summary>
    /// Abbreviated hive form; ScanEntries retries with the full hive name if this yields no
    /// subkeys.
    /// </summary>
    private const string UserAssistKeyHkcu = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    private readonly IRegistryAccessor _registryAccessor;

    /// <summary>
    /// Initializes a new instance of the <see cref="UserAssistAnalyzer"/> class.
    /// </summary>
    /// <param name="registryAccessor">Registry accessor abstraction.</param>
    /// <exception cref="ArgumentNullException">Thrown if registryAccessor is null.</exception>
    public UserAssistAnalyzer(IRegistryAccessor registryAccessor)
    {
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
    }

    /// <inheritdoc />
    public string DecodeRot13(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            // A null input returns an empty string so callers never receive null.
            return input ?? string.Empty;
        }

        char[] chars = input.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c >= 'a' && c <= 'z')
            {
                chars[i] = (char)('a' + ((c - 'a' + 13) % 26));
            }
            else if (c >= 'A' && c <= 'Z')
            {
                chars[i] = (char)('A' + ((c - 'A' + 13) % 26));
            }
        }

        string decoded = new string(chars);

        // Correct the "Crome" spelling back to "Chrome"
        if (decoded.Contains("Crome", StringComparison.Ordinal))
        {
            decoded = decoded.Replace("Crome", "Chrome");
        }
        else if (decoded.Contains("crome", StringComparison.Ordinal))
        {
            decoded = decoded.Replace("crome", "chrome");
        }

        return decoded;
    }

    /// <inheritdoc />
    public UserAssistEntry? ParseEntry(string valueName, byte[] rawData)
    {
        ArgumentNullException.ThrowIfNull(valueName);
        if (rawData == null || rawData.Length < 8)
        {
            return null;
        }

        // Standard UserAssist 8-byte header contains Run Count (offset 4)
        int runCount = BinaryPrimitives.ReadInt32LittleEndian(rawData.AsSpan(4, 4));

        // FILETIME: 8 bytes little-endian starting at offset 60 (only present in the longer entry format)
        DateTime? lastExecution = null;
        // Entries shorter than 68 bytes carry only the count. Example: a 16-byte entry gets a
        // count and a null time; a 72-byte entry also gets the time from bytes 60 to 67.
        if (rawData.Length >= 68)
        {
            long fileTime = BinaryPrimitives.ReadInt64LittleEndian(rawData.AsSpan(60, 8));
            // Zero and negative values mean no recorded launch and are left as null.
            if (fileTime > 0)
            {
                try
                {
                    // UTC is kept so callers decide on local conversion.
                    lastExecution = DateTime.FromFileTimeUtc(fileTime);
                }
                catch (ArgumentOutOfRangeException)
                {
                    lastExecution = null; // Invalid file time
                }
            }
        }

        // Both the raw and decoded names are stored so lookups can match either form.
        string decodedPath = DecodeRot13(valueName);

        return new UserAssistEntry
        {
            ValueName = valueName,
            DecodedPath = decodedPath,
            ExecutionCount = runCount,
            LastExecutionTime = lastExecution
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<UserAssistEntry> ScanEntries()
    {
        List<UserAssistEntry> entries = [];

        string root = UserAssistKeyHkcu;
        IReadOnlyList<string> guids = _registryAccessor.GetSubKeyNames(root);

        // Fall back to the full hive name when the abbreviated path yields nothing
        if (guids.Count == 0)
        {
            root = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";
            guids = _registryAccessor.GetSubKeyNames(root);
        }

        foreach (string guid in guids)
        {
            // GUID subkeys without a Count child are skipped rather than treated as errors.
            string countKey = root + @"\" + guid + @"\Count";
            if (!_registryAccessor.KeyExists(countKey))
            {
                continue;
            }

            IReadOnlyList<string> valueNames = _registryAccessor.GetValueNames(countKey);
            foreach (string valueName in valueNames)
            {
                object? rawValue = _registryAccessor.GetValue(countKey, valueName);
                // Values that are not binary are ignored, as are binary values too short to parse.
                if (rawValue is not byte[] rawData)
                {
                    continue;
                }

                UserAssistEntry? parsed = ParseEntry(valueName, rawData);
                if (parsed != null)
                {
                    entries.Add(parsed);
                }
            }
        }

        return entries;
    }

    /// <inheritdoc />
    public UserAssistEntry? FindEntry(string appNameOrPath)
    {
        if (string.IsNullOrWhiteSpace(appNameOrPath))
        {
            return null;
        }

        return ScanEntries().FirstOrDefault(e =>
            e.DecodedPath.Contains(appNameOrPath, StringComparison.OrdinalIgnoreCase) ||
            e.ValueName.Contains(appNameOrPath, StringComparison.OrdinalIgnoreCase));
    }
}
