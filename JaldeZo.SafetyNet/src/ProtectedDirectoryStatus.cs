namespace JaldeZo.SafetyNet;

/// <summary>
/// Resultado de asegurar el ACL de un directorio de estado protegido.
/// </summary>
public enum ProtectedDirectoryStatus
{
    /// <summary>Directorio creado o existente, con ACL aplicado por primera vez.</summary>
    Secured,

    /// <summary>Directorio existente cuyo ACL drifteado se restauró a política canónica.</summary>
    Repaired,

    /// <summary>Directorio existente cuya ACL ya coincidía exactamente con la política canónica.</summary>
    AlreadySecure,

    /// <summary>El ACL no pudo aplicarse o no convergió en la verificación.</summary>
    Failed,

    /// <summary>Esta plataforma no expone ACL DACL en archivos o la API no es soportada en runtime.</summary>
    Unsupported,
}
