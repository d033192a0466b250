using System;
using System.Collections.Generic;
using JaldeZo.Core.Security;

namespace JaldeZo.Infrastructure.Update;

/// <summary>
/// Configuración de actualizaciones automáticas.
/// </summary>
public sealed record AutoUpdateOptions
{
    /// <summary>
    /// Environment variable name under which the manifest URL can be supplied.
    /// </summary>
    public const string ManifestUrlEnvironmentVariable = "JALDEZO_UPDATE_MANIFEST_URL";

    /// <summary>
    /// URL del manifiesto de versiones.
    /// </summary>
    public string? ManifestUrl { get; init; }

    /// <summary>Exige firma del manifiesto.</summary>
    public bool RequireManifestSignature { get; init; } = true;

    /// <summary>Solo para pruebas de diseño: simula una compilación de distribución.</summary>
    public bool SimulateReleaseBuild { get; init; }

    /// <summary>Anfitriones adicionales aceptados para la descarga.</summary>
    public IReadOnlyList<string> AllowedDownloadHosts { get; init; } = [];

    /// <summary>
    /// Defaults to IfSigned, so the requirement is looser than RequireManifestSignature's default
    /// of true.
    /// </summary>
    public AuthenticodePolicy Authenticode { get; init; } = AuthenticodePolicy.IfSigned;

    public bool CheckRevocation { get; init; } = true;

    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan DownloadTimeout { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>Directorio de trabajo.</summary>
    public string? UpdatesDirectory { get; init; }

    /// <summary>
    /// One gibibyte: 1024 × 1024 × 1024 = 1,073,741,824 bytes.
    /// </summary>
    public long MaxDownloadBytes { get; init; } = 1024L * 1024L * 1024L;

    /// <summary>
    /// Same one gibibyte ceiling, applied to the unpacked size rather than the download.
    /// </summary>
    public long MaxUncompressedBytes { get; init; } = 1024L * 1024L * 1024L;

    public string PayloadExecutableName { get; init; } = "JaldeZo.Ui.exe";
}
