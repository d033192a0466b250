using System.Diagnostics;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Reads the Windows and Office licences of this machine: <c>slmgr /dli</c>, the registry's
/// DigitalProductId and, when Office is installed, <c>ospp.vbs /dstatus</c>. English and
/// Spanish tool output are both understood.
/// </summary>
public sealed class LicenseExtractor : ILicenseExtractor
{
    private const string CurrentVersionKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string KeyChars = "BCDFGHJKMPQRTVWXY2346789";
    private const int KeyOffset = 52;
    private const int KeyBytes = 15;
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(60);

    private static readonly Regex ChannelRegex =
        new(@"\b(RETAIL|OEM|VOLUME)(?:_\w+)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <inheritdoc />
    public LicenseInfo ParseSlmgrOutput(string slmgrOutput)
    {
        var fields = ReadFields(slmgrOutput ?? string.Empty);
        return new LicenseInfo
        {
            ProductName = Field(fields, "Name", "Nombre") ?? "Windows",
            ProductKey = Field(fields, "Partial Product Key", "Clave de producto parcial"),
            Type = TypeOf(Field(fields, "Description", "Descripción")),
            ActivationStatus = StatusOf(Field(fields, "License Status", "Estado de la licencia"))
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<LicenseInfo> ParseOfficeOsppOutput(string osppOutput)
    {
        // Each product is a block between dashed separator lines.
        var blocks = Regex.Split(osppOutput ?? string.Empty, @"^-{5,}.*$", RegexOptions.Multiline);
        return blocks
            .Select(ReadFields)
            .Where(f => f.ContainsKey("LICENSE NAME"))
            .Select(f => new LicenseInfo
            {
                ProductName = f["LICENSE NAME"],
                ProductKey = Field(f, "Last 5 characters of installed product key"),
                Type = TypeOf(Field(f, "LICENSE DESCRIPTION")),
                ActivationStatus = StatusOf(Field(f, "LICENSE STATUS")?.Trim('-', ' '))
            })
            .ToArray();
    }

    /// <inheritdoc />
    public LicenseInfo ExtractFromRegistry(IRegistryAccessor registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var key = registry.GetValue(CurrentVersionKey, "DigitalProductId") is byte[] id ? DecodeDigitalProductId(id) : null;
        return new LicenseInfo
        {
            ProductName = registry.GetValue(CurrentVersionKey, "ProductName")?.ToString() ?? "Windows",
            ProductKey = key,
            // A generic setup key only names the edition; the machine is activated by a digital licence.
            Type = GenericWindowsKeys.IsGeneric(key) ? LicenseType.Digital : LicenseType.Unknown,
            ActivationStatus = ActivationStatus.Unknown
        };
    }

    /// <inheritdoc />
    public string? DecodeDigitalProductId(byte[] digitalProductId)
    {
        if (digitalProductId is null || digitalProductId.Length < KeyOffset + KeyBytes) return null;

        var key = digitalProductId.AsSpan(KeyOffset, KeyBytes).ToArray();
        // Windows 8 and later keys carry an 'N' whose position is stored in the last byte.
        var isWin8 = (key[KeyBytes - 1] / 6 & 1) == 1;
        key[KeyBytes - 1] &= 0xF7;

        var chars = new char[25];
        var last = 0;
        for (var i = 24; i >= 0; i--)
        {
            var current = 0;
            for (var j = KeyBytes - 1; j >= 0; j--)
            {
                current = current * 256 + key[j];
                key[j] = (byte)(current / 24);
                current %= 24;
            }

            chars[i] = KeyChars[current];
            last = current;
        }

        var text = new string(chars);
        if (isWin8) text = text.Substring(1, last) + "N" + text[(last + 1)..];

        return string.Join("-", Enumerable.Range(0, 5).Select(g => text.Substring(g * 5, 5)));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LicenseInfo>> ExtractAllLicensesAsync(
        IProcessRunner processRunner,
        IRegistryAccessor? registry = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        var licenses = new List<LicenseInfo>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        var slmgr = await RunScriptAsync(processRunner, Path.Combine(windows, "System32", "slmgr.vbs"), "/dli", cancellationToken)
            .ConfigureAwait(false);
        if (slmgr is not null) licenses.Add(ParseSlmgrOutput(slmgr));

        if (registry is not null)
        {
            try { licenses.Add(ExtractFromRegistry(registry)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Trace.TraceWarning($"No se pudo leer la clave de Windows del registro: {ex.Message}");
            }
        }

        foreach (var ospp in OsppScripts().Where(File.Exists))
        {
            var output = await RunScriptAsync(processRunner, ospp, "/dstatus", cancellationToken).ConfigureAwait(false);
            if (output is not null) licenses.AddRange(ParseOfficeOsppOutput(output));
        }

        return licenses;
    }

    private static IEnumerable<string> OsppScripts() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => Path.Combine(p, "Microsoft Office", "Office16", "ospp.vbs"));

    /// <summary>Runs a licensing script through cscript; null when it fails or prints nothing.</summary>
    private static async Task<string?> RunScriptAsync(IProcessRunner runner, string script, string arguments, CancellationToken ct)
    {
        var run = await runner.RunAsync("cscript.exe", $"//Nologo \"{script}\" {arguments}", ScriptTimeout, false, ct)
            .ConfigureAwait(false);
        if (run.IsSuccess && !string.IsNullOrWhiteSpace(run.StandardOutput)) return run.StandardOutput;

        Trace.TraceWarning($"{Path.GetFileName(script)} {arguments} falló (código {run.ExitCode}): {run.StandardError}");
        return null;
    }

    /// <summary>The "Label: value" lines of a block, labels compared case-insensitively.</summary>
    private static Dictionary<string, string> ReadFields(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            fields.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }

        return fields;
    }

    private static string? Field(Dictionary<string, string> fields, params string[] labels)
        => labels.Select(l => fields.GetValueOrDefault(l)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private static LicenseType TypeOf(string? description)
        => ChannelRegex.Match(description ?? string.Empty) is { Success: true } m
            ? m.Groups[1].Value.ToUpperInvariant() switch
            {
                "RETAIL" => LicenseType.Retail,
                "OEM" => LicenseType.Oem,
                _ => LicenseType.Volume
            }
            : LicenseType.Unknown;

    /// <summary>
    /// "Unlicensed" is tested before "Licensed", which it contains.
    /// </summary>
    private static ActivationStatus StatusOf(string? status)
    {
        var text = status ?? string.Empty;
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

        if (Has("Unlicensed", "sin licencia")) return ActivationStatus.NotActivated;
        if (Has("grace", "gracia")) return ActivationStatus.GracePeriod;
        if (Has("Notification", "Notificación")) return ActivationStatus.Blocked;
        if (Has("Licensed", "con licencia")) return ActivationStatus.Activated;
        return ActivationStatus.Unknown;
    }
}
