namespace JaldeZo.Infrastructure;

/// <summary>
/// Contenido de <c>license.dat</c> una vez descifrado: la clave normalizada tal como se activó,
/// el instante de la activación y el último instante en que se vio el reloj del equipo.
/// </summary>
internal sealed record StoredLicense
{
    public string Token { get; init; } = string.Empty;

    public DateTimeOffset ActivatedUtc { get; init; }

    public DateTimeOffset LastSeenUtc { get; init; }
}
