using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Recovery;

/// <summary>
/// Reads the System File Checker lines (<c>[SR]</c>) of CBS.log: how many components were
/// verified, which corrupt files were repaired and which could not be.
/// </summary>
public sealed class CbsLogParser : ICbsLogParser
{
    private const string SfcTag = "[SR]";

    private static readonly Regex VerifyingRegex =
        new(@"\[SR\]\s+Verifying\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex QuotedRegex = new("\"([^\"]+)\"", RegexOptions.CultureInvariant);

    /// <summary>An unquoted file name ends where the line goes on with "from", "by", "of" or ";".</summary>
    private static readonly Regex UnquotedFileRegex =
        new(@"^\s*(?<file>.+?)(?:\s+(?:from|by|of)\s|;|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Markers of a file that was found corrupt and repaired.</summary>
    private static readonly string[] RepairedMarkers = ["Repairing corrupted file", "Repaired file"];

    /// <summary>Markers of a file that stays corrupt.</summary>
    private static readonly string[] UnrepairedMarkers = ["Cannot repair member file", "Could not reproject corrupted file"];

    /// <inheritdoc />
    public CbsParseResult Parse(string logContent)
    {
        var scan = new SfcScan();
        foreach (var line in (logContent ?? string.Empty).Split('\n'))
        {
            scan.Add(line.TrimEnd('\r'));
        }

        return scan.Build();
    }

    /// <inheritdoc />
    public Task<CbsParseResult> ParseFileAsync(string filePath, CancellationToken cancellationToken = default)
        => ParseLinesAsync(SafeStreamReaderHelper.ReadAllLinesAsync(filePath, cancellationToken), cancellationToken);

    /// <inheritdoc />
    public async Task<CbsParseResult> ParseLinesAsync(IAsyncEnumerable<string> lines, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var scan = new SfcScan();
        await foreach (var line in lines.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            scan.Add(line);
        }

        return scan.Build();
    }

    /// <inheritdoc />
    public Task<CbsParseResult> ParseStreamAsync(Stream stream, CancellationToken cancellationToken = default)
        => ParseLinesAsync(SafeStreamReaderHelper.ReadLinesAsync(stream, cancellationToken), cancellationToken);

    /// <summary>
    /// The file a line names: its quoted folder and name joined (<c>"\??\C:\Windows\System32"\[..]"a.dll"</c>
    /// gives <c>C:\Windows\System32\a.dll</c>), or the path after the marker when nothing is quoted
    /// (<c>Repaired file \??\C:\Windows\a.dll by copying from store</c>).
    /// </summary>
    private static string FileOf(string line, string marker)
    {
        var quoted = QuotedRegex.Matches(line).Select(m => m.Groups[1].Value).ToArray();
        var file = quoted.Length switch
        {
            0 => UnquotedFileRegex.Match(line[(line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) + marker.Length)..])
                .Groups["file"].Value.Trim(),
            1 => quoted[0],
            _ => quoted[^2].TrimEnd('\\') + "\\" + quoted[^1]
        };
        return file.StartsWith(@"\??\", StringComparison.Ordinal) ? file[4..] : file;
    }

    /// <summary>Running totals of one parse.</summary>
    private sealed class SfcScan
    {
        private readonly List<string> _repaired = new();
        private readonly List<string> _unrepaired = new();
        private int _verified;

        public void Add(string line)
        {
            if (!line.Contains(SfcTag, StringComparison.Ordinal)) return;

            var verifying = VerifyingRegex.Match(line);
            if (verifying.Success && int.TryParse(verifying.Groups[1].Value, out var count))
            {
                _verified += count;
                return;
            }

            Collect(line, UnrepairedMarkers, _unrepaired);
            Collect(line, RepairedMarkers, _repaired);
        }

        public CbsParseResult Build()
        {
            var unrepaired = _unrepaired.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var repaired = _repaired.Distinct(StringComparer.OrdinalIgnoreCase)
                .Except(unrepaired, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var (status, summary) = (unrepaired.Length, repaired.Length, _verified) switch
            {
                ( > 0, _, _) => (RepairStatus.CorruptoNoRecuperable,
                    $"System File Checker encontró archivos dañados y no pudo reparar {unrepaired.Length}."),
                (_, > 0, _) => (RepairStatus.Success,
                    $"System File Checker encontró archivos dañados y los reparó ({repaired.Length})."),
                (_, _, > 0) => (RepairStatus.SinProblemas,
                    $"System File Checker verificó {_verified} componentes y no encontró infracciones de integridad."),
                _ => (RepairStatus.Failed, "CBS.log no contiene resultados de System File Checker.")
            };

            return new CbsParseResult
            {
                FilesScanned = _verified,
                FilesRepaired = repaired.Length,
                FilesCorrupt = unrepaired.Length,
                RepairedFiles = repaired,
                UnrepairedFiles = unrepaired,
                AffectedFiles = repaired.Concat(unrepaired).ToArray(),
                Status = status,
                Summary = summary
            };
        }

        private static void Collect(string line, string[] markers, List<string> into)
        {
            var marker = markers.FirstOrDefault(m => line.Contains(m, StringComparison.OrdinalIgnoreCase));
            if (marker is not null) into.Add(FileOf(line, marker));
        }
    }
}
