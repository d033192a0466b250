/*
 * Creates and lists system restore points through PowerShell scripts, and exports and imports
 * registry keys through the registry accessor. Creating a point validates the description, then
 * holds a process-wide semaphore while it ensures protection is enabled and runs the checkpoint
 * script. If the run does not succeed, it puts back the original restore-point creation frequency
 * value. A created point counts only when a positive sequence number is parsed from the last line
 * of the script output. Protection status reads DisableSR under the policy and system keys, then
 * looks for the system drive among the SPP client entries. Listing parses the JSON from
 * Get-ComputerRestorePoint, whether it holds one object or an array.
 */
using System.Globalization;
using System.Text.Json;
using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.SafetyNet;

public sealed class SafetyNetService : ISafetyNetService
{
    private const string SystemRestoreKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore";
    private const string SppClientsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SPP\Clients";
    /// <summary>
    /// This is the value name read under SppClientsKey. Its multi-string entries are searched for
    /// the system-drive marker in IsSystemDriveRegisteredInSpp.
    /// </summary>
    private const string SrClientValue = "{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}";
    /// <summary>
    /// The semaphore is static, so at most one creation runs at a time across all instances in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim CreationGate = new(1, 1);

    private readonly IProcessRunner _processRunner;
    private readonly IRegistryAccessor _registryAccessor;
    /// <summary>
    /// This accessor is optional. When it is null, backups read the file size through
    /// File/FileInfo, and restores skip the existence pre-check.
    /// </summary>
    private readonly IFileSystemAccessor? _fileSystemAccessor;
    private const string FrequencyValueName = "SystemRestorePointCreationFrequency";

    public SafetyNetService(
        IProcessRunner processRunner,
        IRegistryAccessor registryAccessor)
        : this(processRunner, registryAccessor, null)
    {
    }

    public SafetyNetService(
        IProcessRunner processRunner,
        IRegistryAccessor registryAccessor,
        IFileSystemAccessor? fileSystemAccessor)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _registryAccessor = registryAccessor ?? throw new ArgumentNullException(nameof(registryAccessor));
        _fileSystemAccessor = fileSystemAccessor;
    }

    /// <summary>
    /// Every character outside ASCII letters, digits, "_" and "-" becomes "_", and leading or
    /// trailing "_" are trimmed. "HKLM\SOFTWARE\Foo" yields
    /// "HKLM_SOFTWARE_Foo_&lt;yyyyMMdd_HHmmss&gt;_&lt;8 hex chars&gt;.reg". The time is current UTC
    /// unless one is supplied, and a supplied time is formatted as given regardless of its Kind.
    /// The first 8 hex characters of the GUID keep names distinct within the same second.
    /// </summary>
    public static string GenerateBackupFilePath(string hivePath, string backupDirectory, DateTime? timestamp = null, Guid? uniqueId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupDirectory);

        var time = timestamp ?? DateTime.UtcNow;
        var timestampStr = time.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var idStr = (uniqueId ?? Guid.NewGuid()).ToString("N").Substring(0, 8);
        
        // Sanitizar hivePath para usarlo como nombre de archivo
        var safeHive = System.Text.RegularExpressions.Regex.Replace(hivePath, @"[^a-zA-Z0-9_\-]", "_").Trim('_');
        var fileName = $"{safeHive}_{timestampStr}_{idStr}.reg";
        
        return Path.Combine(backupDirectory, fileName);
    }

    public async Task<RestorePointInfo> CreateRestorePointAsync(
        string description,
        RestorePointType type = RestorePointType.ModifySettings,
        CancellationToken cancellationToken = default)
    {
        // The description is validated before waiting on the gate, so bad input fails without
        // queuing behind another creation.
        var safeDescription = RestorePointScripts.ValidateDescription(description);
        // La frecuencia de creación es un estado global del sistema: se serializa la
        // secuencia completa para que dos creaciones a la vez no se pisen el valor.
        await CreationGate.WaitAsync(cancellationToken);
        try
        {
            return await CreateSerializedAsync(safeDescription, type, cancellationToken);
        }
        finally
        {
            CreationGate.Release();
        }
    }

    private async Task<RestorePointInfo> CreateSerializedAsync(
        string safeDescription,
        RestorePointType type,
        CancellationToken cancellationToken)
    {
        // This throws if policy blocks protection or if enabling it fails, before the frequency
        // value is read or the script runs.
        await EnsureProtectionEnabledAsync(cancellationToken);
        var script = RestorePointScripts.Checkpoint(safeDescription, RestorePointScripts.MapRestorePointType((int)type));
        // Windows impone por defecto un mínimo de 24 h entre puntos. Si la ejecución no
        // termina con éxito, se restaura el valor original de la frecuencia (best-effort).
        var originalFrequency = ReadFrequencyBestEffort();
        var completed = false;
        ProcessRunResult result;
        try
        {
            // If the runner throws, including on cancellation, completed stays false and the
            // finally block still restores the frequency.
            result = await _processRunner.RunPowerShellAsync(script, TimeSpan.FromMinutes(2), requiresElevation: true, cancellationToken: cancellationToken);
            completed = result.IsSuccess;
        }
        finally
        {
            // After a successful run the value is left as the script set it; it is put back only
            // on failure or exception.
            if (!completed) RestoreFrequencyBestEffort(originalFrequency);
        }

        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(
                $"Failed to create system restore point '{safeDescription}'. ExitCode: {result.ExitCode}, Error: {result.StandardError}");
        }

        var sequenceNumber = ParseSequenceNumber(result.StandardOutput);
        // Si Windows reportó éxito pero el punto no se puede verificar, no se entrega
        // un punto inexistente como verificado.
        if (sequenceNumber <= 0)
        {
            throw new InvalidOperationException(
                "El punto de restauración no pudo verificarse (Get-ComputerRestorePoint no devolvió un SequenceNumber válido).");
        }

        return new RestorePointInfo(
            safeDescription,
            DateTime.UtcNow,
            type,
            sequenceNumber);
    }

    private object? ReadFrequencyBestEffort()
    {
        try { return _registryAccessor.GetValue(SystemRestoreKey, FrequencyValueName); }
        // La cancelación no se traga.
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Trace.TraceWarning($"No se pudo leer SystemRestorePointCreationFrequency: {ex.Message}"); return null; }
    }

    private void RestoreFrequencyBestEffort(object? original)
    {
        try
        {
            // Only an int or long counts as a stored original. Anything else, including null,
            // deletes the value, so an originally absent value ends up absent again.
            if (original is int or long) _registryAccessor.SetValue(SystemRestoreKey, FrequencyValueName, original);
            else _registryAccessor.DeleteValue(SystemRestoreKey, FrequencyValueName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Trace.TraceWarning($"No se pudo restaurar SystemRestorePointCreationFrequency: {ex.Message}"); }
    }

    /// <summary>
    /// The steps run in this order: policy check, current status check, a 60-second elevated enable
    /// script, then a re-check of the system-key DisableSR only. Already-enabled protection returns
    /// before any script runs.
    /// </summary>
    private async Task EnsureProtectionEnabledAsync(CancellationToken cancellationToken)
    {
        // Con DisableSR=1 por directiva de grupo no se intenta habilitar la protección:
        // se informa del bloqueo.
        if (IsDisabledByPolicy())
            throw new InvalidOperationException(
                "La Protección del sistema está deshabilitada por una directiva de grupo (DisableSR=1). No se creó el punto de restauración.");

        if (await IsSystemProtectionEnabledAsync(cancellationToken)) return;

        var enableResult = await _processRunner.RunPowerShellAsync(
            RestorePointScripts.EnableProtection(),
            TimeSpan.FromSeconds(60),
            requiresElevation: true,
            cancellationToken: cancellationToken);

        if (!enableResult.IsSuccess)
            throw new InvalidOperationException("No se pudo habilitar la Protección del sistema: " + enableResult.StandardError);

        // El éxito del script no garantiza la protección efectiva: se vuelve a comprobar DisableSR.
        if (IsDisabledByRegistry(SystemRestoreKey))
            throw new InvalidOperationException(
                "La Protección del sistema sigue deshabilitada (DisableSR=1) tras intentar habilitarla. No se creó el punto de restauración.");
    }

    private bool IsDisabledByPolicy() => IsDisabledByRegistry(PolicyKey);

    /// <summary>
    /// Extrae el SequenceNumber de la última línea de la salida de la plantilla de checkpoint.
    /// Devuelve 0 cuando la salida no es parseable.
    /// </summary>
    private static long ParseSequenceNumber(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return 0;

        // Takes the last non-empty trimmed line. Example: "Creating...\r\n42\r\n" gives "42",
        // which parses to 42; a non-integer last line gives 0.
        var trimmed = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[^1];
        return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequenceNumber)
            ? sequenceNumber
            : 0;
    }

    public async Task<RegistryBackupInfo> BackupRegistryKeysAsync(
        string hivePath,
        string backupDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupDirectory);

        var outputFilePath = GenerateBackupFilePath(hivePath, backupDirectory);

        // The export runs before counting, so KeysBackedUp reflects the live registry after the
        // export rather than the file's contents.
        await _registryAccessor.ExportKeyAsync(hivePath, outputFilePath, cancellationToken);

        // Contar subclaves recursivamente
        var keysCount = CountKeysRecursively(hivePath);

        // Without a file accessor, the size stays 0 when the exported file does not exist on disk.
        long fileSizeBytes = 0;
        if (_fileSystemAccessor is not null)
        {
            fileSizeBytes = _fileSystemAccessor.GetFileSize(outputFilePath);
        }
        else if (File.Exists(outputFilePath))
        {
            fileSizeBytes = new FileInfo(outputFilePath).Length;
        }

        return new RegistryBackupInfo
        {
            BackupFilePath = outputFilePath,
            HivePath = hivePath,
            KeysBackedUp = keysCount,
            FileSizeBytes = fileSizeBytes,
            CreatedAt = DateTime.UtcNow
        };
    }

    public async Task<bool> RestoreRegistryBackupAsync(
        string backupFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFilePath);

        // This check happens only with a file accessor; otherwise the path goes straight to the
        // import, and its result is returned as is.
        if (_fileSystemAccessor is not null && !_fileSystemAccessor.FileExists(backupFilePath))
        {
            throw new FileNotFoundException($"Registry backup file not found: {backupFilePath}", backupFilePath);
        }

        return await _registryAccessor.ImportRegFileAsync(backupFilePath, cancellationToken);
    }

    public async Task<IReadOnlyList<RestorePointInfo>> ListRestorePointsAsync(CancellationToken cancellationToken = default)
    {
        // Call Get-ComputerRestorePoint via powershell and return serialized JSON
        var result = await _processRunner.RunPowerShellAsync(
            "Get-ComputerRestorePoint | Select-Object SequenceNumber, Description, CreationTime, RestorePointType | ConvertTo-Json",
            TimeSpan.FromSeconds(30),
            requiresElevation: false,
            cancellationToken: cancellationToken);

        // A failed command or empty output gives an empty list rather than an exception.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return Array.Empty<RestorePointInfo>();
        }

        try
        {
            using var doc = JsonDocument.Parse(result.StandardOutput.Trim());
            var restorePoints = new List<RestorePointInfo>();

            // A root that is neither an array nor an object, such as JSON null, leaves the list
            // empty. Only JsonException is caught here.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    restorePoints.Add(ParseRestorePointElement(element));
                }
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                restorePoints.Add(ParseRestorePointElement(doc.RootElement));
            }

            return restorePoints;
        }
        catch (JsonException ex)
        {
            Trace.TraceError($"Failed to parse JSON output from Get-ComputerRestorePoint: {ex.Message}");
            return Array.Empty<RestorePointInfo>();
        }
    }

    /// <summary>
    /// This completes synchronously. Any exception, such as a DisableSR value that is not numeric,
    /// is logged and reported as disabled (false).
    /// </summary>
    public Task<bool> IsSystemProtectionEnabledAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // DisableSR ausente típico en ambientes no gestionados es "habilitado",
            // pero JaldeZo es policy-aware y tomará en cuenta el GPO
            // HKLM\Policies\Microsoft\Windows NT\SystemRestore -> DisableSR=1
            if (IsDisabledByRegistry(PolicyKey) || IsDisabledByRegistry(SystemRestoreKey))
            {
                return Task.FromResult(false);
            }

            // No basta con que DisableSR no exista: la fuente fiable de "Protección del sistema
            // activa" es el registro de SPP para la unidad del sistema.
            return Task.FromResult(IsSystemDriveRegisteredInSpp());
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Error querying system protection status: {ex.Message}");
        }

        return Task.FromResult(false);
    }

    private bool IsDisabledByRegistry(string keyPath)
    {
        var val = _registryAccessor.GetValue(keyPath, "DisableSR");
        // Only a value equal to exactly 1 means disabled. An absent value, 0 or any other number
        // does not, and numeric strings are converted too.
        return val is not null && Convert.ToInt64(val, CultureInfo.InvariantCulture) == 1;
    }

    private bool IsSystemDriveRegisteredInSpp()
    {
        // Takes the first two characters of the system directory's root: "C:\Windows\system32"
        // gives "C:\", then "C:", and the marker becomes "(C:)". If the root is null, the code
        // falls back to "C:\".
        var systemRoot = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\")[..2];
        // A value that is absent or not a string array reads as null, so the drive counts as not
        // registered.
        var entries = _registryAccessor.GetValue(SppClientsKey, SrClientValue) as string[];
        if (entries is null) return false;
        var marker = "(" + systemRoot + ")";
        foreach (var entry in entries)
        {
            if (entry.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Counts the key itself plus every descendant, so a key with two leaf subkeys gives 3. A
    /// failure at any level counts that key as 1 and drops its subtree from the total.
    /// </summary>
    private int CountKeysRecursively(string keyPath)
    {
        try
        {
            var subKeys = _registryAccessor.GetSubKeyNames(keyPath);
            if (subKeys is null || subKeys.Count == 0) return 1;

            var count = 1;
            foreach (var subKey in subKeys)
            {
                count += CountKeysRecursively(keyPath + @"\" + subKey);
            }
            return count;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Could not enumerate registry subkeys for '{keyPath}': {ex.Message}");

            // Permiso denegado o clave inexistente / no accesible: trata la clave como única.
            return 1;
        }
    }

    /// <summary>
    /// Missing fields fall back to defaults: a missing or non-Int64 SequenceNumber gives 0, a
    /// missing Description gives an empty string, a missing CreationTime gives the current UTC
    /// time, and a missing RestorePointType gives ModifySettings.
    /// </summary>
    private static RestorePointInfo ParseRestorePointElement(JsonElement element)
    {
        long seqNum = 0;
        if (element.TryGetProperty("SequenceNumber", out var seqProp) && seqProp.TryGetInt64(out var parsedSeq))
            seqNum = parsedSeq;

        string desc = element.TryGetProperty("Description", out var descProp) ? (descProp.GetString() ?? string.Empty) : string.Empty;

        var created = DateTime.UtcNow;
        if (element.TryGetProperty("CreationTime", out var creationProp))
        {
            created = ParseCreationTime(creationProp.GetString());
        }

        var type = RestorePointType.ModifySettings;
        if (element.TryGetProperty("RestorePointType", out var typeProp))
        {
            type = ParseRestorePointType(typeProp);
        }

        return new RestorePointInfo(desc, created, type, seqNum);
    }

    /// <summary>
    /// A general parse with RoundtripKind runs first, so ISO strings keep their UTC or offset
    /// information. A WMI-style string is then tried by parsing its first 14 characters as
    /// yyyyMMddHHmmss, which gives an Unspecified kind. Anything else becomes the current UTC time.
    /// </summary>
    private static DateTime ParseCreationTime(string? rawTime)
    {
        if (string.IsNullOrWhiteSpace(rawTime)) return DateTime.UtcNow;

        if (DateTime.TryParse(rawTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed;
        }

        if (rawTime.Length >= 14 && DateTime.TryParseExact(rawTime[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedWmi))
        {
            return parsedWmi;
        }

        return DateTime.UtcNow;
    }

    private static RestorePointType ParseRestorePointType(JsonElement prop)
    {
        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var numeric))
        {
            // Only the codes 0, 1, 10 and 12 are mapped; every other number falls back to
            // ModifySettings.
            return numeric switch
            {
                0 => RestorePointType.ApplicationInstall,
                1 => RestorePointType.ApplicationUninstall,
                10 => RestorePointType.DriverInstall,
                12 => RestorePointType.ModifySettings,
                _ => RestorePointType.ModifySettings
            };
        }

        if (prop.ValueKind == JsonValueKind.String)
        {
            // The string form accepts the same digits or the upper-cased names. ManualCheckpoint
            // can only come from the string "MANUAL", never from a number.
            var str = prop.GetString()?.ToUpperInvariant();
            switch (str)
            {
                case "0":
                case "APPLICATION_INSTALL":
                    return RestorePointType.ApplicationInstall;
                case "1":
                case "APPLICATION_UNINSTALL":
                    return RestorePointType.ApplicationUninstall;
                case "10":
                case "DEVICE_DRIVER_INSTALL":
                    return RestorePointType.DriverInstall;
                case "12":
                case "MODIFY_SETTINGS":
                    return RestorePointType.ModifySettings;
                case "MANUAL":
                    return RestorePointType.ManualCheckpoint;
            }
        }

        return RestorePointType.ModifySettings;
    }
}
