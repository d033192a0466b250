using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

/// <summary>
/// Display telemetry from Windows (EDID): manufacturer resolved from the EDID vendor code,
/// manufacture date, and native panel dimensions.
/// </summary>
public interface IDisplayTelemetryService
{
    /// <summary>Active displays with EDID-derived telemetry, resolved per connector instance.</summary>
    Task<IReadOnlyList<DisplayTelemetryInfo>> GetActiveDisplaysAsync(CancellationToken ct = default);

    /// <summary>The preferred (primary) display, or null when nothing is active.</summary>
    Task<DisplayTelemetryInfo?> GetPrimaryDisplayAsync(CancellationToken ct = default);
}
