using System.Security.AccessControl;
using System.Security.Principal;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// The set of writers that a directory ACL must leave exclusive control with.
/// Immutable: <see cref="WithTrustee"/> returns a new set. LocalSystem and
/// Administrators are always trusted.
/// </summary>
internal sealed class ProtectedAcl
{
    public const string LocalSystemSid = "S-1-5-18";
    public const string AdministratorsSid = "S-1-5-32-544";

    private ProtectedAcl(IReadOnlyList<string> trusteeSids)
    {
        TrusteeSids = trusteeSids;
    }

    public IReadOnlyList<string> TrusteeSids { get; }

    public ProtectedAcl WithTrustee(string sid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        // Duplicates are removed case-insensitively, so adding an existing SID yields an equal
        // set.
        return new ProtectedAcl(TrusteeSids.Append(sid).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// SIDs are compared case-insensitively, the same rule used when adding them.
    /// </summary>
    public bool IsTrusted(string sid)
        => TrusteeSids.Contains(sid, StringComparer.OrdinalIgnoreCase);

    public static ProtectedAcl Default { get; } = new([LocalSystemSid, AdministratorsSid]);
}

/// <summary>The ACL classification plus the reason it was given, if any.</summary>
public sealed record ProtectedDirectoryResult(ProtectedDirectoryStatus Status, string? Error = null)
{
    /// <summary>Convenience: true for the statuses that count as protected.</summary>
    public bool IsProtected => Status is ProtectedDirectoryStatus.Secured
        or ProtectedDirectoryStatus.Repaired
        or ProtectedDirectoryStatus.AlreadySecure;
}
