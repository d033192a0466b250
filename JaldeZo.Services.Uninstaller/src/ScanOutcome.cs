namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Result of enumerating one kind of residue (scheduled tasks or services).
/// <para>
/// <see cref="Error"/> is the key field: when the listing FAILS it is non-null, and the caller
/// must then keep — not drop — the residue it has already observed. A bare list cannot say
/// "succeeded with nothing found".
/// </para>
/// </summary>
public sealed record ScanOutcome(IReadOnlyList<string> Items, string? Error)
{
    /// <summary>A failed enumeration: nothing to report as found.</summary>
    public static ScanOutcome Failed(string error) => new([], error);
}
