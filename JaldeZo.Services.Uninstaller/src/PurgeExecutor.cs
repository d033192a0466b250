/*
 * Removes an approved set of registry keys, directories, files, scheduled tasks and services, and
 * can undo such a removal from its manifest. ExecuteAsync intersects the plan with the user's
 * selection, creates a timestamped run folder under a quarantine root, exports every deletable key
 * to .reg files and writes the manifest before removing anything; a failure in that preparation
 * aborts the run with nothing removed. Removal then goes through registry, directories, files,
 * tasks and services in that order, each step recording counts, failures and attempted phases in
 * one PurgeRun object. RollbackAsync reads a manifest, checks its folder, backup files and items
 * with PurgeManifestValidator, then imports the registry backups and moves items back in reverse
 * order. A manifest is only accepted if its folder sits directly under a root registered by the
 * constructor or by an earlier ExecuteAsync on the same instance.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Ejecuta una purga con rollback: exporta y manifiesta cada clave y elemento ANTES de
/// eliminarlo, así puede deshacerse aunque el proceso se caiga a mitad.
/// </summary>
public sealed class PurgeExecutor
{
    /// <summary>
    /// Indented JSON keeps the manifest readable; one static instance is shared by every
    /// serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IRegistryAccessor _registry;
    private readonly IFileSystemAccessor _fileSystem;
    private readonly IProcessRunner _processRunner;
    private readonly IQuarantineStore _quarantine;
    private readonly PathGuard _pathGuard;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Set of normalized, absolute quarantine roots that RollbackAsync will accept, compared
    /// case-insensitively; the byte value is unused and the set only grows during the instance's
    /// lifetime.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _quarantineRoots =
        new(StringComparer.OrdinalIgnoreCase);

    public PurgeExecutor(
        IRegistryAccessor registry,
        IFileSystemAccessor fileSystem,
        IProcessRunner processRunner,
        IQuarantineStore quarantine,
        PathGuard pathGuard,
        Func<DateTime> utcNow,
        IEnumerable<string>? trustedQuarantineRoots = null)
    {
        // Roots are registered before the null checks below. A root that is blank, relative or
        // rejected by normalization is skipped without an error.
        foreach (var root in trustedQuarantineRoots ?? Array.Empty<string>())
        {
            TrustQuarantineRoot(root);
        }

        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
        _pathGuard = pathGuard ?? throw new ArgumentNullException(nameof(pathGuard));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    /// <summary>
    /// Ejecuta sólo los ítems que están a la vez en el plan y en la selección del
    /// usuario; así el backend nunca borra nada que el ViewModel no haya entregado.
    /// </summary>
    public async Task<PurgeOutcome> ExecuteAsync(
        string appName,
        PurgePlan plan,
        ResidualSelection selection,
        string quarantineRoot,
        IReadOnlyList<string> guids,
        CancellationToken cancellationToken)
    {
        // Only the plan-and-selection intersection is used from here on; when it is empty, no
        // folder is created and no root is registered.
        var run = new PurgeRun(appName, Approve(plan, selection), guids);
        if (run.Approved.IsEmpty)
        {
            return new PurgeOutcome();
        }

        // Registering the root here lets a later RollbackAsync on this instance accept the
        // manifest this run writes.
        TrustQuarantineRoot(quarantineRoot);
        var now = _utcNow();
        // The folder name is the UTC instant down to milliseconds, and Stamp is the same instant
        // without separators, used as the prefix for quarantined item names. Two runs started in
        // the same millisecond under one root would share a folder.
        run.Folder = Path.Combine(quarantineRoot, now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture));
        run.Stamp = now.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        run.Manifest = new PurgeManifest { AppName = appName, Guids = guids.ToList(), TimestampUtc = now, QuarantineFolder = run.Folder };

        // Backups and the first manifest must exist before any removal; on failure the outcome
        // reports an abort with no phases.
        if (!await PrepareBackupAsync(run, cancellationToken))
        {
            return run.ToOutcome(aborted: true);
        }

        // Each step records its own failures and continues; only cancellation stops the sequence
        // part-way.
        await RemoveRegistryAsync(run, cancellationToken);
        await MoveItemsAsync(run, run.Approved.Directories, "Directorio", cancellationToken);
        await MoveItemsAsync(run, run.Approved.Files, "Archivo", cancellationToken);
        await RemoveTasksAsync(run, cancellationToken);
        await RemoveServicesAsync(run, cancellationToken);
        return run.ToOutcome(aborted: false);
    }

    /// <summary>
    /// Deshace una purga: restaura los .reg y devuelve los elementos desde cuarentena.
    /// </summary>
    public async Task<bool> RollbackAsync(string manifestPath, CancellationToken cancellationToken)
    {
        // A blank path or a missing file ends the rollback with false and touches nothing.
        if (string.IsNullOrWhiteSpace(manifestPath) || !_fileSystem.FileExists(manifestPath))
        {
            return false;
        }

        PurgeManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PurgeManifest>(
                await _fileSystem.ReadAllTextAsync(manifestPath, cancellationToken));
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable or malformed JSON ends the rollback without any restore.
            System.Diagnostics.Trace.TraceError($"Manifiesto de rollback ilegible: {exception.Message}");
            return false;
        }

        // El manifiesto ordena un rollback con permisos de administrador: se valida
        // cada campo antes de obedecerlo. `manifest.json` no lleva firma, así que un
        // proceso del propio usuario podría reescribirlo apuntando a `Run`,
        // `Startup` o un System32 en vez de a una cuarentena guardada.
        if (manifest is null || manifest.Version != 2)
        {
            System.Diagnostics.Trace.TraceError("Manifiesto de rollback con formato no soportado.");
            return false;
        }

        // The validator takes a snapshot of the registered roots; a manifest whose folder's parent
        // is not one of them is rejected before anything is imported.
        var validator = new PurgeManifestValidator(manifestPath, _pathGuard, _quarantineRoots.Keys);
        var folderProblem = validator.ValidateRunFolder();
        if (folderProblem is not null)
        {
            System.Diagnostics.Trace.TraceError($"Rollback rechazado: {folderProblem}");
            return false;
        }

        // Both restores run even when the registry one fails, and the result is true only if every
        // backup and every item was restored.
        var registryOk = await RestoreRegistryAsync(manifest, validator, cancellationToken);
        var itemsOk = await RestoreItemsAsync(manifest, validator, cancellationToken);
        return registryOk && itemsOk;
    }

    /// <summary>
    /// Adding a root twice is harmless because TryAdd ignores duplicates; a root whose
    /// normalization returns null is dropped.
    /// </summary>
    private void TrustQuarantineRoot(string root)
    {
        // Sólo se confía en rutas absolutas: una ruta relativa se resolvería contra el
        // directorio del proceso, y un rollback con permisos de administrador tomaría
        // esa raíz al pie de la letra.
        if (!string.IsNullOrWhiteSpace(root) && Path.IsPathFullyQualified(root))
        {
            var normalized = PathGuard.Normalize(root);
            if (normalized is not null)
            {
                _quarantineRoots.TryAdd(normalized, 0);
            }
        }
    }

    /// <summary>
    /// Each category is intersected separately, so an item selected in one category but planned in
    /// another is not removed.
    /// </summary>
    private static ResidualSelection Approve(PurgePlan plan, ResidualSelection selection) => new()
    {
        RegistryKeys = Intersect(plan.RegistryKeys, selection.RegistryKeys),
        Directories = Intersect(plan.Directories, selection.Directories),
        Files = Intersect(plan.Files, selection.Files),
        ScheduledTasks = Intersect(plan.ScheduledTasks, selection.ScheduledTasks),
        Services = Intersect(plan.Services, selection.Services)
    };

    /// <summary>
    /// Keeps the plan's order and casing while matching case-insensitively; for example, plan [A,
    /// B, c] with selection [C, a] yields [A, c]. Duplicates in the plan survive.
    /// </summary>
    private static IReadOnlyList<string> Intersect(IReadOnlyList<string> planned, IReadOnlyList<string> selected)
    {
        var chosen = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
        return planned.Where(chosen.Contains).ToList();
    }

    /// <summary>
    /// Returns false, with a failure message already added, if the folder cannot be created, any
    /// key cannot be exported or the manifest cannot be written.
    /// </summary>
    private async Task<bool> PrepareBackupAsync(PurgeRun run, CancellationToken ct)
    {
        try
        {
            _fileSystem.CreateDirectory(run.Folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            run.Failures.Add($"No se pudo crear la carpeta de cuarentena '{run.Folder}': {exception.Message}");
            return false;
        }

        // Protected keys are only reported and dropped; they do not abort the run.
        run.DeletableKeys = FilterDeletableKeys(run);
        if (!await ExportAllKeysAsync(run, ct))
        {
            return false;
        }

        var manifestError = await WriteManifestAsync(run, ct);
        if (manifestError is not null)
        {
            // Rehusar borrar lo que no se sabe deshacer: sin manifiesto no hay rollback posible.
            run.Failures.Add($"No se pudo escribir el manifiesto de rollback; se aborta antes de borrar nada: {manifestError}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Keys rejected by RegistryKeyGuard for this run's GUIDs go to Failures; the remaining keys
    /// keep their approved order.
    /// </summary>
    private List<string> FilterDeletableKeys(PurgeRun run)
    {
        var deletable = new List<string>();
        foreach (var key in run.Approved.RegistryKeys)
        {
            if (RegistryKeyGuard.IsDeletable(key, run.Guids))
            {
                deletable.Add(key);
                continue;
            }

            run.Failures.Add($"Clave de registro protegida, no se elimina: {key}");
        }

        return deletable;
    }

    /// <summary>
    /// Backups are numbered by position in DeletableKeys: registry_000.reg, registry_001.reg and so
    /// on, the same pattern PurgeManifestValidator expects. The first failed export aborts the
    /// whole run, while cancellation is rethrown instead of being recorded.
    /// </summary>
    private async Task<bool> ExportAllKeysAsync(PurgeRun run, CancellationToken ct)
    {
        for (var index = 0; index < run.DeletableKeys.Count; index++)
        {
            var backupFile = Path.Combine(run.Folder, $"registry_{index:D3}.reg");
            try
            {
                await _registry.ExportKeyAsync(run.DeletableKeys[index], backupFile, ct);
                // Only files that were exported successfully are listed in the manifest.
                run.Manifest.RegistryBackupFiles.Add(backupFile);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                run.Failures.Add($"Falló el respaldo de la clave '{run.DeletableKeys[index]}': {exception.Message}. Se aborta sin borrar nada.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Serializes the whole manifest again each time, overwriting manifest.json. It returns null on
    /// success or the exception message on failure, and rethrows cancellation.
    /// </summary>
    private async Task<string?> WriteManifestAsync(PurgeRun run, CancellationToken ct)
    {
        try
        {
            var json = JsonSerializer.Serialize(run.Manifest, JsonOptions);
            await _fileSystem.WriteAllTextAsync(run.ManifestPath, json, ct);
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning($"No se pudo escribir el manifiesto: {exception.Message}");
            return exception.Message;
        }
    }

    /// <summary>
    /// The registry deletion is synchronous, so it runs on the thread pool; the token also stops it
    /// from starting if cancellation was already requested.
    /// </summary>
    private Task RemoveRegistryAsync(PurgeRun run, CancellationToken ct) =>
        Task.Run(() => RemoveRegistry(run, ct), ct);

    private void RemoveRegistry(PurgeRun run, CancellationToken ct)
    {
        foreach (var key in run.DeletableKeys)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // DeleteKeyTree's return value is added to the count, so one approved key may add
                // more than one removal.
                run.RegistryRemoved += _registry.DeleteKeyTree(key);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failure on one key is recorded and the loop moves on to the next key.
                run.Failures.Add($"Clave '{key}': {exception.Message}");
            }
        }

        // The phase is recorded whenever there were deletable keys, even if every deletion failed.
        run.CloseCategory(UninstallPhase.RemovingRegistry, run.DeletableKeys.Count > 0);
    }

    /// <summary>
    /// Each path must pass PathGuard again here; rejected paths are reported and skipped. Any label
    /// other than "Directorio" maps to the files phase.
    /// </summary>
    private async Task MoveItemsAsync(PurgeRun run, IReadOnlyList<string> paths, string label, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            if (!_pathGuard.IsSafeToDelete(path, out var problem))
            {
                run.Failures.Add($"{label} '{path}' rechazado: {problem}");
                continue;
            }

            await MoveOneAsync(run, path, label, ct);
        }

        run.CloseCategory(label == "Directorio" ? UninstallPhase.RemovingDirectories : UninstallPhase.RemovingFiles, paths.Count > 0);
    }

    private async Task MoveOneAsync(PurgeRun run, string path, string label, CancellationToken ct)
    {
        try
        {
            // The counter is shared by directories and files, so the third item moved in a run
            // gets the prefix Stamp_0003 whatever its type.
            var uniquePrefix = $"{run.Stamp}_{++run.Counter:D4}";
            var entry = await _quarantine.MoveAsync(path, run.Folder, uniquePrefix, ct);
            run.Manifest.Items.Add(entry);
            // Counts follow the entry returned by the quarantine, not the label, so an item is
            // counted by what was actually moved.
            if (entry.IsDirectory)
            {
                run.DirectoriesRemoved++;
            }
            else
            {
                run.FilesRemoved++;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            run.Failures.Add($"{label} '{path}': {exception.Message}");
            return;
        }

        // The manifest is rewritten after every successful move so that a crash part-way still
        // leaves a rollback list covering items moved so far.
        var manifestError = await WriteManifestAsync(run, ct);
        if (manifestError is not null)
        {
            // Rollback parcial: el elemento ya está en cuarentena, pero su entrada
            // no quedó persistida en el manifiesto.
            run.Failures.Add($"Manifiesto no actualizado tras mover '{path}': {manifestError}");
        }
    }

    private async Task RemoveTasksAsync(PurgeRun run, CancellationToken ct)
    {
        foreach (var task in run.Approved.ScheduledTasks)
        {
            ct.ThrowIfCancellationRequested();
            // Names that fail validation are never passed to the command line built below.
            if (!TaskServiceScanner.IsValidTaskName(task))
            {
                run.Failures.Add($"Tarea con nombre no válido, omitida: {task}");
                continue;
            }

            // The /f flag deletes without a prompt; a non-zero exit is recorded as a failure and
            // not counted.
            var removed = await RunToolAsync(run, "schtasks.exe", $"/delete /tn \"{task}\" /f", $"Tarea '{task}'", ct);
            run.TasksRemoved += removed ? 1 : 0;
        }

        run.CloseCategory(UninstallPhase.RemovingScheduledTasks, run.Approved.ScheduledTasks.Count > 0);
    }

    private async Task RemoveServicesAsync(PurgeRun run, CancellationToken ct)
    {
        foreach (var service in run.Approved.Services)
        {
            ct.ThrowIfCancellationRequested();
            if (!TaskServiceScanner.IsValidServiceName(service))
            {
                run.Failures.Add($"Servicio con nombre no válido, omitido: {service}");
                continue;
            }

            // A stop that fails or times out is only logged, and the delete is attempted anyway.
            await StopServiceAsync(service, ct);
            var removed = await RunToolAsync(run, "sc.exe", $"delete \"{service}\"", $"Servicio '{service}'", ct);
            run.ServicesRemoved += removed ? 1 : 0;
        }

        run.CloseCategory(UninstallPhase.RemovingServices, run.Approved.Services.Count > 0);
    }

    private async Task StopServiceAsync(string service, CancellationToken ct)
    {
        try
        {
            // Only the exit code is logged; the stop result never changes the outcome.
            var result = await _processRunner.RunAsync("sc.exe", $"stop \"{service}\"", TimeSpan.FromSeconds(30), cancellationToken: ct);
            System.Diagnostics.Trace.TraceInformation($"sc stop {service}: código {result.ExitCode}");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning($"No se pudo detener el servicio {service}: {exception.Message}");
        }
    }

    /// <summary>
    /// Runs a tool with a 30 second limit and returns its success. On failure it adds the exit code
    /// and standard error to Failures, trimmed so an empty error text leaves no trailing space.
    /// </summary>
    private async Task<bool> RunToolAsync(PurgeRun run, string exe, string args, string label, CancellationToken ct)
    {
        try
        {
            var result = await _processRunner.RunAsync(exe, args, TimeSpan.FromSeconds(30), cancellationToken: ct);
            if (!result.IsSuccess)
            {
                run.Failures.Add($"{label}: {exe} terminó con código {result.ExitCode}. {result.StandardError}".Trim());
            }

            return result.IsSuccess;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            run.Failures.Add($"{label}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Tries every listed backup even after one fails; any rejected or failed import turns the
    /// result false.
    /// </summary>
    private async Task<bool> RestoreRegistryAsync(
        PurgeManifest manifest,
        PurgeManifestValidator validator,
        CancellationToken ct)
    {
        var ok = true;
        foreach (var file in manifest.RegistryBackupFiles)
        {
            // Un manifiesto manipulado podría apuntar a un .reg externo que borre lo
            // que no toca; sólo se importan archivos de la carpeta de la ejecución y
            // sólo si no piden eliminar una clave.
            try
            {
                // The path check runs first, so the file content is only read when the path is
                // inside the run folder and named like an exported backup.
                var problem = validator.ValidateBackupFile(file)
                              ?? PurgeManifestValidator.ValidateRegContent(await _fileSystem.ReadAllTextAsync(file, ct), manifest.Guids);
                if (problem is not null)
                {
                    System.Diagnostics.Trace.TraceError($"Rollback: respaldo de registro rechazado, no se importa: {problem}");
                    ok = false;
                    continue;
                }

                // The importer's own success flag is folded into the result.
                ok &= await _registry.ImportRegFileAsync(file, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                System.Diagnostics.Trace.TraceError($"Rollback: falló la importación de {file}: {exception.Message}");
                ok = false;
            }
        }

        return ok;
    }

    private async Task<bool> RestoreItemsAsync(
        PurgeManifest manifest,
        PurgeManifestValidator validator,
        CancellationToken ct)
    {
        var ok = true;
        // Items are restored in reverse of their move order, so the last item moved is the first
        // put back.
        foreach (var entry in Enumerable.Reverse(manifest.Items))
        {
            var problem = validator.ValidateItem(entry);
            if (problem is not null)
            {
                System.Diagnostics.Trace.TraceError($"Rollback: elemento de cuarentena rechazado, no se restaura: {problem}");
                ok = false;
                continue;
            }

            try
            {
                // An item's restore failure is logged and the loop continues with the remaining
                // entries.
                await _quarantine.RestoreAsync(entry, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                System.Diagnostics.Trace.TraceError($"Rollback: no se pudo restaurar {entry.OriginalPath}: {exception.Message}");
                ok = false;
            }
        }

        return ok;
    }

    /// <summary>
    /// Mutable state for a single ExecuteAsync call, shared by every step of that call and never
    /// reused.
    /// </summary>
    private sealed class PurgeRun
    {
        /// <summary>
        /// Phases in the order they were first attempted, each at most once.
        /// </summary>
        private readonly List<UninstallPhase> _phases = [];

        public PurgeRun(string appName, ResidualSelection approved, IReadOnlyList<string> guids)
        {
            AppName = appName;
            Approved = approved;
            Guids = guids;
        }

        public string AppName { get; }
        public ResidualSelection Approved { get; }
        public IReadOnlyList<string> Guids { get; }
        public string Folder { get; set; } = string.Empty;
        public string Stamp { get; set; } = string.Empty;
        public PurgeManifest Manifest { get; set; } = new();
        public List<string> DeletableKeys { get; set; } = new();
        public List<string> Failures { get; } = new();
        /// <summary>
        /// Increased before use, so the first quarantined item gets number 0001.
        /// </summary>
        public int Counter { get; set; }
        public int RegistryRemoved { get; set; }
        public int DirectoriesRemoved { get; set; }
        public int FilesRemoved { get; set; }
        public int TasksRemoved { get; set; }
        public int ServicesRemoved { get; set; }

        /// <summary>
        /// Derived from Folder; before Folder is set this is just "manifest.json".
        /// </summary>
        public string ManifestPath => Path.Combine(Folder, "manifest.json");

        /// <summary>
        /// A phase is added only when something in its category was attempted, and only once.
        /// </summary>
        public void CloseCategory(UninstallPhase phase, bool attempted)
        {
            if (attempted && !_phases.Contains(phase))
            {
                _phases.Add(phase);
            }
        }

        /// <summary>
        /// An aborted run reports no phases, but its failures and the manifest path are still
        /// returned.
        /// </summary>
        public PurgeOutcome ToOutcome(bool aborted) => new()
        {
            RegistryKeysRemoved = RegistryRemoved,
            DirectoriesRemoved = DirectoriesRemoved,
            FilesRemoved = FilesRemoved,
            ScheduledTasksRemoved = TasksRemoved,
            ServicesRemoved = ServicesRemoved,
            Failures = Failures.ToList(),
            Phases = aborted ? Array.Empty<UninstallPhase>() : _phases.ToList(),
            ManifestPath = Folder.Length > 0 ? ManifestPath : null,
            Aborted = aborted
        };
    }
}

/// <summary>
/// Valida cada campo de un manifiesto de rollback antes de que el rollback lo obedezca.
/// </summary>
internal sealed class PurgeManifestValidator
{
    /// <summary>
    /// Exactly three digits, matching the names ExportAllKeysAsync gives backups.
    /// </summary>
    private static readonly Regex BackupFileName = new(
        @"^registry_\d{3}\.reg$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly string _runFolder;
    private readonly PathGuard _pathGuard;
    private readonly IReadOnlyCollection<string> _quarantineRoots;

    public PurgeManifestValidator(string manifestPath, PathGuard pathGuard, IEnumerable<string> quarantineRoots)
    {
        _pathGuard = pathGuard ?? throw new ArgumentNullException(nameof(pathGuard));
        ArgumentNullException.ThrowIfNull(quarantineRoots);
        // The run folder is the normalized directory holding the manifest, or empty when the path
        // has no directory or normalization fails.
        _runFolder = PathGuard.Normalize(Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? string.Empty)
                     ?? string.Empty;
        // Roots go through the same checks as manifest paths, so UNC, relative or ".." roots never
        // match.
        _quarantineRoots = quarantineRoots
            .Select(NormalizeLocal)
            .OfType<string>()
            .ToArray();
    }

    /// <summary>
    /// La carpeta del manifiesto tiene que colgar directamente de una de las raíces
    /// de cuarentena de confianza.
    /// </summary>
    public string? ValidateRunFolder()
    {
        // Only a direct child of a root passes, compared as whole strings ignoring case: with root
        // C:\Q, a manifest in C:\Q\run passes, but one in C:\Q\a\b does not, because its parent
        // C:\Q\a is not a root.
        var parent = _runFolder.Length == 0 ? null : Path.GetDirectoryName(_runFolder);
        if (parent is null || !_quarantineRoots.Contains(parent, StringComparer.OrdinalIgnoreCase))
        {
            return $"el manifiesto no está en una carpeta de ejecución de la cuarentena: {_runFolder}";
        }

        return null;
    }

    /// <summary>
    /// Sólo se importan respaldos de la propia carpeta de la ejecución y con el
    /// nombre que reciben al exportarse (registry_NNN.reg). Sin esta comprobación un
    /// manifiesto manipulado podía apuntar a un .reg externo al borrado.
    /// </summary>
    public string? ValidateBackupFile(string file)
    {
        // The run folder is checked again here so this method also works on its own.
        var folderProblem = ValidateRunFolder();
        if (folderProblem is not null)
        {
            return folderProblem;
        }

        var fileFull = NormalizeLocal(file);
        if (fileFull is null)
        {
            return $"ruta de respaldo no válida: {file}";
        }

        // The backup must be directly in the run folder; a file in a subfolder of it is rejected.
        if (!string.Equals(Path.GetDirectoryName(fileFull), _runFolder, StringComparison.OrdinalIgnoreCase))
        {
            return $"el respaldo no está en la carpeta de la ejecución: {fileFull}";
        }

        if (!BackupFileName.IsMatch(Path.GetFileName(fileFull)))
        {
            return $"nombre de respaldo inesperado: {fileFull}";
        }

        return null;
    }

    /// <summary>
    /// Un respaldo legítimo son claves no marcadas a borrar (sin el "-" inicial que
    /// ordenaría un <c>reg import</c>) y, además, borrables por <see cref="RegistryKeyGuard"/>:
    /// cuenta cualquier prefijo de la clave, con los CLSID limitados a los GUID de la ejecución,
    /// así que un respaldo puede restaurar las claves de app propias y no los CLSID de otros.
    /// </summary>
    public static string? ValidateRegContent(string content, IReadOnlyCollection<string> guids)
    {
        // Returns the first problem found, or null when every header is acceptable.
        if (string.IsNullOrWhiteSpace(content))
        {
            return "el respaldo está vacío";
        }

        var headers = KeyHeaders(content).ToList();
        if (headers.Count == 0)
        {
            return "el respaldo no contiene ninguna clave [..]";
        }

        foreach (var header in headers)
        {
            // In a .reg file a header starting with "-" deletes that key when imported, so one
            // such header rejects the whole backup.
            if (header.StartsWith('-'))
            {
                return $"el respaldo intenta borrar una clave: {header}";
            }

            if (!IsRestorableKey(header, guids))
            {
                return $"el respaldo contiene una clave protegida: {header}";
            }
        }

        return null;
    }

    /// <summary>
    /// Cada entrada debe ser un archivo de <see cref="_runFolder"/>; el destino, una
    /// ruta que <see cref="PathGuard"/> daría por segura en una purga normal. Sin esto,
    /// un manifiesto retocado restauraba sobre System32 o sobre <c>Software\...\Run</c>
    /// con permisos de administrador.
    /// </summary>
    public string? ValidateItem(QuarantineEntry? entry)
    {
        if (entry is null)
        {
            return "entrada vacía";
        }

        var folderProblem = ValidateRunFolder();
        if (folderProblem is not null)
        {
            return folderProblem;
        }

        // The quarantine copy may sit at any depth under the run folder; adding the separator
        // keeps a sibling such as C:\Q\run2 from matching C:\Q\run.
        var quarantine = NormalizeLocal(entry.QuarantinePath);
        if (quarantine is null || _runFolder.Length == 0 ||
            !quarantine.StartsWith(_runFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return $"la copia en cuarentena no está en la carpeta de la ejecución: {entry.QuarantinePath}";
        }

        // The restore target must pass the same check a purge applies to the paths it removes.
        if (!_pathGuard.IsSafeToDelete(entry.OriginalPath, out var problem))
        {
            return $"destino original no permitido: {problem}";
        }

        return null;
    }

    private static bool IsRestorableKey(string key, IReadOnlyCollection<string> guids)
    {
        // For HKCU\Software\Vendor\App the prefixes tried are the four-segment, three-, two- and
        // one-segment keys, stopping at the first deletable one; a header with no segments returns
        // false.
        var segments = key.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Tries each prefix from longest to shortest, with the run's GUIDs as the CLSID scope;
        // the key is restorable if any prefix is deletable.
        for (var scopeDepth = segments.Length; scopeDepth > 0; scopeDepth--)
        {
            if (RegistryKeyGuard.IsDeletable(
                string.Join('\\', segments.Take(scopeDepth)),
                guids))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splitting on newline and trimming also removes a trailing carriage return, so CRLF files
    /// work. A header such as [-HKCU\X] becomes "-HKCU\X", which keeps the deletion marker visible
    /// to the caller.
    /// </summary>
    private static IEnumerable<string> KeyHeaders(string content) => content
        .Split('\n')
        .Select(l => l.Trim())
        .Where(l => l.StartsWith('[') && l.EndsWith(']'))
        .Select(l => l[1..^1].Trim());

    /// <summary>
    /// Returns null for blank, UNC, device, relative or ".." paths, splitting on both separators to
    /// find any ".." segment; otherwise it returns PathGuard's normalization, which may itself be
    /// null.
    /// </summary>
    private static string? NormalizeLocal(string? path)
    {
        var trimmed = path?.Trim() ?? string.Empty;

        // Se rechazan rutas UNC, relativas o con "..": esto corre con permisos de
        // administrador y el manifiesto lo escribe el propio usuario.
        if (trimmed.Length == 0
            || PathGuard.IsUncOrDevicePath(trimmed)
            || !Path.IsPathFullyQualified(trimmed)
            || trimmed.Split('\\', '/').Contains(".."))
        {
            return null;
        }

        return PathGuard.Normalize(trimmed);
    }
}
