namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Decides whether an uninstaller may run elevated because of where it lives: under a trusted
/// root (Program Files, Windows) in folders that only SYSTEM, Administrators and TrustedInstaller
/// can modify. Anything else could be swapped by a standard user and run as administrator.
/// </summary>
public sealed class UninstallerLocationTrust
{
    private const string LocalSystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    private static readonly string[] TrustedSids = [LocalSystemSid, AdministratorsSid, TrustedInstallerSid];

    /// <summary>Rights that let their holder change, replace or delete the object.</summary>
    private const PathRights WriteRights = PathRights.WriteData | PathRights.AppendData
        | PathRights.DeleteSubdirectoriesAndFiles | PathRights.Delete | PathRights.ChangePermissions
        | PathRights.TakeOwnership | PathRights.GenericWrite | PathRights.GenericAll;

    private readonly IPathAclReader _aclReader;
    private readonly IReadOnlyList<string> _trustedRoots;

    public UninstallerLocationTrust(IPathAclReader aclReader, IReadOnlyList<string> trustedRoots)
    {
        _aclReader = aclReader ?? throw new ArgumentNullException(nameof(aclReader));
        ArgumentNullException.ThrowIfNull(trustedRoots);
        _trustedRoots = trustedRoots
            .Where(r => !string.IsNullOrWhiteSpace(r) && Path.IsPathFullyQualified(r))
            .Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))
            .ToArray();
    }

    /// <summary>Program Files (both views) and the Windows folder of this machine.</summary>
    public static IReadOnlyList<string> DefaultTrustedRoots() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)
        }
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// True only when <paramref name="fileName"/> is fully qualified, lies under a trusted root,
    /// and the file and every folder from it up to that root have a trusted owner and grant no
    /// write-class right to anyone else. An unreadable ACL is never trusted.
    /// </summary>
    public bool IsTrustedForElevation(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) || !Path.IsPathFullyQualified(fileName)) return false;

        var full = Path.GetFullPath(fileName);
        var root = _trustedRoots.FirstOrDefault(r =>
            full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (root is null) return false;

        if (!IsLocked(_aclReader.Read(full, isDirectory: false))) return false;

        for (var dir = Path.GetDirectoryName(full); dir is not null; dir = Path.GetDirectoryName(dir))
        {
            if (!IsLocked(_aclReader.Read(dir, isDirectory: true))) return false;
            if (string.Equals(dir, root, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    private static bool IsLocked(PathSecuritySnapshot snapshot)
        => snapshot.Error is null
           && IsTrusted(snapshot.OwnerSid)
           && !snapshot.Entries.Any(e => e.IsAllow && !e.IsInheritOnly && (e.Rights & WriteRights) != 0 && !IsTrusted(e.Sid));

    private static bool IsTrusted(string? sid)
        => sid is not null && TrustedSids.Contains(sid, StringComparer.OrdinalIgnoreCase);
}
