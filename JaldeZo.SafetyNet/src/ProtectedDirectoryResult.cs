namespace JaldeZo.SafetyNet;

/// <summary>Resultado de asegurar una carpeta o un archivo protegido, con el motivo si falló.</summary>
public sealed record ProtectedDirectoryResult(ProtectedDirectoryStatus Status, string? Error = null)
{
    /// <summary>True cuando la ACL quedó aplicada; Unsupported y Failed cuentan como no protegido.</summary>
    public bool IsProtected => Status is ProtectedDirectoryStatus.Secured
        or ProtectedDirectoryStatus.Repaired
        or ProtectedDirectoryStatus.AlreadySecure;
}
