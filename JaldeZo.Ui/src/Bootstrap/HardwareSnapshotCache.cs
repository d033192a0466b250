using System.Globalization;
using System.Text.RegularExpressions;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.Bootstrap;

/// <summary>
/// Puente entre el hilo de UI —que conoce el último snapshot de hardware— y los servicios que
/// necesitan la VRAM disponible desde otros hilos.
///
/// <para>No consulta hardware: sólo guarda el último snapshot publicado.</para>
/// </summary>
public sealed partial class HardwareSnapshotCache
{
    /// <summary>
    /// Reads and writes go through Volatile, so a snapshot published by the UI thread is seen whole
    /// by other threads.
    /// </summary>
    private HardwareSnapshot? _snapshot;

    /// <summary>Publica el último snapshot disponible.</summary>
    public void Update(HardwareSnapshot snapshot) => Volatile.Write(ref _snapshot, snapshot);

    /// <summary>VRAM del GPU listado en <see cref="HardwareSnapshot.GpuVramText"/>, en MiB.</summary>
    public long? GetVramMegabytes() => ParseVramMegabytes(Volatile.Read(ref _snapshot)?.GpuVramText);

    /// <summary>
    /// Interpreta un valor de VRAM como texto (<c>"8 GiB"</c>, <c>"12288 MiB"</c>...) y lo devuelve en MiB.
    /// </summary>
    public static long? ParseVramMegabytes(string? vramText)
    {
        if (string.IsNullOrWhiteSpace(vramText))
        {
            return null;
        }

        var match = VramRegex().Match(vramText);
        if (!match.Success)
        {
            return null;
        }

        // A comma decimal is turned into a point so "7,5 GB" parses under the invariant culture;
        // zero or a negative value yields null.
        if (!double.TryParse(
            match.Groups["n"].Value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value) || value <= 0)
        {
            return null;
        }

        // GB and GiB both use 1024 with no decimal distinction; any other matched unit is taken as
        // MiB. "8 GiB" gives 8192, "1.5 TB" gives 1572864.
        var factor = match.Groups["u"].Value.ToUpperInvariant() switch
        {
            "TB" or "TIB" => 1_048_576d,
            "GB" or "GIB" => 1_024d,
            _ => 1d
        };

        return (long)Math.Round(value * factor);
    }

    /// <summary>
    /// Anchored at the start and case-insensitive: leading spaces are allowed, a number without a
    /// unit fails, and text after the unit is ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<u>GiB|MiB|TiB|GB|MB|TB)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VramRegex();
}
