namespace JaldeZo.SafetyNet;

/// <summary>
/// Los SID que conservan el control exclusivo de una carpeta protegida: SYSTEM y
/// Administradores.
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

    /// <summary>Los SID se comparan sin distinguir mayúsculas.</summary>
    public bool IsTrusted(string sid)
        => TrusteeSids.Contains(sid, StringComparer.OrdinalIgnoreCase);

    public static ProtectedAcl Default { get; } = new([LocalSystemSid, AdministratorsSid]);
}
