/*
 * Detects the first GPU's name, driver version and vendor by running a PowerShell CIM query, and
 * caches the result for the lifetime of the instance. Applying a profile only writes a JSON
 * snapshot of that info to a vendor- and game-named .bak file under roaming AppData. Restoring
 * locates that file, falling back to NVIDIA and AMD names, then reads and deletes it. Apply and
 * restore both call detection first, so the vendor part of the file name comes from the same
 * cached value. No registry or driver settings are written by the code shown.
 */
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Detecta el hardware GPU y expone perfiles seguros para respaldar el estado actual.
/// NO modifica claves de registro de GPU ni valores que puedan desestabilizar el driver.
/// </summary>
public sealed class GpuProfileService : IGpuProfileService
{
    private readonly IProcessRunner _processRunner;
    private readonly IRegistryAccessor _registryAccessor;
    private readonly IFileSystemAccessor _fileSystemAccessor;
    private readonly IGamePathResolver _pathResolver;
    /// <summary>
    /// Set by the first DetectGpuInfoAsync call that completes, whether it succeeds or falls back,
    /// and returned unchanged by every later call on this instance.
    /// </summary>
    private GpuHardwareInfo? _cachedGpuInfo;

    public GpuProfileService(
        IProcessRunner processRunner,
        IRegistryAccessor registryAccessor,
        IFileSystemAccessor fileSystemAccessor,
        IGamePathResolver? pathResolver = null)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
        _fileSystemAccessor = fileSystemAccessor ?? throw new ArgumentNullException(nameof(fileSystemAccessor));
        // Defaults to the real resolver, so backups land in the user's actual roaming AppData
        // unless a caller supplies another resolver.
        _pathResolver = pathResolver ?? new GamePathResolver();
    }

    public async Task<GpuHardwareInfo> DetectGpuInfoAsync(CancellationToken cancellationToken = default)
    {
        if (_cachedGpuInfo is not null)
            return _cachedGpuInfo;

        try
        {
            string command = "Get-CimInstance Win32_VideoController | Select-Object Name, DriverVersion, AdapterCompatibility | ConvertTo-Json";
            // Five-second timeout and no elevation. A failed run, empty output or any exception
            // falls through to the "No detectada" defaults below.
            ProcessRunResult result = await _processRunner.RunPowerShellAsync(
                command,
                TimeSpan.FromSeconds(5),
                requiresElevation: false,
                cancellationToken);

            if (result is not null && result.IsSuccess && !string.IsNullOrWhiteSpace(result.StandardOutput))
            {
                using var doc = JsonDocument.Parse(result.StandardOutput);
                JsonElement element = doc.RootElement;

                // PowerShell puede devolver un array o un objeto si solo hay un GPU
                if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0)
                {
                    // Only the first controller listed is used. An empty array is left as is;
                    // TryGetProperty then throws on it, and the catch leads to the fallback.
                    element = element[0];
                }

                // Missing or null properties default to "GPU", "Unknown" and an empty string. A
                // non-string value makes GetString throw, which also ends in the fallback.
                string name = element.TryGetProperty("Name", out var nameProp)
                    ? (nameProp.GetString()?.Trim() ?? "GPU") : "GPU";
                string driver = element.TryGetProperty("DriverVersion", out var driverProp)
                    ? (driverProp.GetString()?.Trim() ?? "Unknown") : "Unknown";
                string compat = element.TryGetProperty("AdapterCompatibility", out var compatProp)
                    ? (compatProp.GetString()?.Trim() ?? "") : "";

                // Substring checks run in the order NVIDIA, AMD, Intel. For example, "AMD Radeon
                // RX 6600" gives "AMD", while a name matching none of them stays "Other". Intel is
                // recognised by name only, not by AdapterCompatibility.
                string vendor = "Other";
                if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || compat.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    vendor = "NVIDIA";
                else if (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || compat.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase))
                    vendor = "AMD";
                else if (name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                    vendor = "Intel";

                _cachedGpuInfo = new GpuHardwareInfo
                {
                    GpuName = name,
                    DriverVersion = driver,
                    Vendor = vendor
                };
                return _cachedGpuInfo;
            }
        }
        catch
        {
            // Ignorar errores de detección y usar valores por defecto seguros
        }

        // Reached after an exception or an unusable result. Because this value is cached as well,
        // the instance does not run detection again.
        _cachedGpuInfo = new GpuHardwareInfo
        {
            GpuName = "No detectada",
            DriverVersion = "No detectada",
            Vendor = "No detectada"
        };
        return _cachedGpuInfo;
    }

    public async Task<GpuOptimizationResult> ApplyCompetitiveGpuProfileAsync(string gameId, CancellationToken cancellationToken = default)
    {
        GpuHardwareInfo gpu = await DetectGpuInfoAsync(cancellationToken);

        // Sin perfiles de registro: solo guardamos snapshot informativo para trazabilidad.
        string backupDir = GetBackupDirectory();
        if (!_fileSystemAccessor.DirectoryExists(backupDir))
            _fileSystemAccessor.CreateDirectory(backupDir);

        // Produces names like NVIDIA_cs2_original.bak. When detection fell back, the prefix is "No
        // detectada".
        string backupPath = Path.Combine(backupDir, gpu.Vendor + "_" + gameId + "_original.bak");
        string snapshotJson = JsonSerializer.Serialize(
            new Dictionary<string, object?>
            {
                ["Timestamp"] = DateTime.UtcNow.ToString("o"),
                ["GameId"] = gameId,
                ["Vendor"] = gpu.Vendor,
                ["GpuName"] = gpu.GpuName,
                ["DriverVersion"] = gpu.DriverVersion,
                ["Note"] = "Perfil guardado por JaldeZo; no se modificó la configuración de Windows ni del controlador gráfico."
            },
            new JsonSerializerOptions { WriteIndented = true });
        await _fileSystemAccessor.WriteAllTextAsync(backupPath, snapshotJson, cancellationToken);

        return new GpuOptimizationResult(
            true,
            $"Perfil de GPU guardado para {gameId} ({gpu.GpuName}); no se modificó la configuración de Windows.",
            backupPath,
            false,
            null);
    }

    public async Task<GpuOptimizationResult> RestoreOriginalGpuProfileAsync(string gameId, CancellationToken cancellationToken = default)
    {
        GpuHardwareInfo gpu = await DetectGpuInfoAsync(cancellationToken);

        string backupDir = GetBackupDirectory();
        string backupPath = Path.Combine(backupDir, gpu.Vendor + "_" + gameId + "_original.bak");

        // If no file exists for the current vendor (for example, after switching GPUs), the NVIDIA
        // name and then the AMD name are tried. Files with other prefixes are not found here.
        if (!_fileSystemAccessor.FileExists(backupPath))
        {
            // Search alternatively for backups of other vendors that share the same gameId
            string nvidiaBackup = Path.Combine(backupDir, "NVIDIA_" + gameId + "_original.bak");
            string amdBackup = Path.Combine(backupDir, "AMD_" + gameId + "_original.bak");
            if (_fileSystemAccessor.FileExists(nvidiaBackup))
                backupPath = nvidiaBackup;
            else if (_fileSystemAccessor.FileExists(amdBackup))
                backupPath = amdBackup;
            else
                return new GpuOptimizationResult(false, $"No se encontró ningún perfil de GPU guardado para {gameId}.", null, false, null);
        }

        try
        {
            // A read failure throws before DeleteFile runs, so the catch reports the error with
            // the path and the snapshot stays on disk.
            await _fileSystemAccessor.ReadAllTextAsync(backupPath, cancellationToken);

            // Solo eliminamos el snapshot; nunca tocamos valores del driver.
            _fileSystemAccessor.DeleteFile(backupPath);
            return new GpuOptimizationResult(
                true,
                $"Se eliminó el perfil de GPU guardado para {gameId}. No había cambios de Windows que revertir.",
                null,
                false,
                null);
        }
        catch (Exception ex)
        {
            return new GpuOptimizationResult(
                false,
                $"Error al restaurar respaldo de GPU: {ex.Message}",
                backupPath,
                true,
                null);
        }
    }

    /// <summary>
    /// Unlike restore, the wildcard matches a snapshot for this game under any vendor prefix. It
    /// returns false without enumerating when the folder does not exist yet.
    /// </summary>
    public Task<bool> HasGpuBackupAsync(string gameId, CancellationToken cancellationToken = default)
    {
        string backupDir = GetBackupDirectory();
        if (!_fileSystemAccessor.DirectoryExists(backupDir))
            return Task.FromResult(false);

        // Check if any backup exists matching this gameId for any vendor
        IReadOnlyList<string> backupFiles = _fileSystemAccessor.GetFiles(backupDir, "*_" + gameId + "_original.bak", recursive: false);
        return Task.FromResult(backupFiles.Count > 0);
    }

    /// <summary>
    /// Snapshots live in the roaming AppData folder under JaldeZo\GpuBackups.
    /// </summary>
    private string GetBackupDirectory()
    {
        return Path.Combine(_pathResolver.GetAppDataPath(), "JaldeZo", "GpuBackups");
    }
}
