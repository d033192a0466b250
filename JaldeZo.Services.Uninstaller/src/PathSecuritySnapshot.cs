namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// The security of a file or folder as the elevation trust check reads it. <see cref="Error"/>
/// is set when the object is missing or its ACL could not be read.
/// </summary>
public sealed record PathSecuritySnapshot(
    string? OwnerSid,
    IReadOnlyList<PathAccessEntry> Entries,
    string? Error = null)
{
    /// <summary>A snapshot that proves nothing: missing object or unreadable ACL.</summary>
    public static PathSecuritySnapshot Unreadable(string error) => new(null, Array.Empty<PathAccessEntry>(), error);
}
