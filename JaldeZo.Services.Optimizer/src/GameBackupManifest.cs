using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaldeZo.Core.Interfaces;
using JaldeZo.SafetyNet;

namespace JaldeZo.Services.Optimizer
{
    /// <summary>
    /// FilePath is the target being protected. StoredCopy is the copy of the original, and
    /// SideBakPath is the ".bak" next to the target.
    /// </summary>
    public sealed record GameBackupEntry(
        string FilePath,
        bool ExistedBefore,
        string? StoredCopy,
        string? SideBakPath,
        bool WasReadOnly);

    /// <summary>
    /// Manifiesto del respaldo de un juego: sus entradas y las carpetas de destino registradas
    /// al respaldar.
    /// </summary>
    public sealed record GameBackupManifest(
        string GameId,
        IReadOnlyList<GameBackupEntry> Entries,
        IReadOnlyList<string>? TargetDirectories = null);
}
