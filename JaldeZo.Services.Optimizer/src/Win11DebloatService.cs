using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Servicio de precisión para desactivar características pesadas de fondo en Windows 11 (debloat).
///
/// <para>Invariantes de seguridad:</para>
/// <list type="bullet">
///   <item><description>Todo cambio de registro se registra en el journal unificado (<see cref="IRollbackJournal"/>) con su
///   valor previo antes de escribirse; los objetivos que ya tienen el valor nuevo no se vuelven a escribir.</description></item>
///   <item><description>Servicios críticos de Windows bloqueados por el kernel de seguridad (verificados con
///   <see cref="DebloatGuards"/>).</description></item>
///   <item><description>Eliminación de aplicaciones preinstaladas a partir de su patrón de paquete Appx.</description></item>
/// </list>
/// </summary>
public sealed class Win11DebloatService : IWin11DebloatService
{
    // ─────────────────────────────────────────────────────────────────────────────
    // Lista estricta de servicios críticos que se vetarán de ir a demanda
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Nombres de servicios de Windows protegidos frente a cualquier debloat.</summary>
    public static readonly IReadOnlySet<string> CriticalProtectedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "WinDefend", "AudioSrv", "Dhcp", "Dnscache", "TrustedInstaller", "RpcSs", "DcomLaunch", "PlugPlay",
        "EventLog", "SecurityHealthService", "MpsSvc", "CryptSvc"
    };

    /// <summary>Catálogo curado de las características debloat expuestas por el servicio.</summary>
    public static readonly IReadOnlyList<DebloatItem> DebloatCatalog = DebloatCatalogData.Items;

    /// <summary>
    /// Indica si un servicio pertenece a la lista de servicios críticos del sistema operativo.
    /// </summary>
    public static bool IsCriticalProtectedService(string serviceName)
    {
        // Null, empty or whitespace-only names are never reported as critical. Matching trims the
        // name and ignores case, so " dhcp " counts as protected.
        if (string.IsNullOrWhiteSpace(serviceName)) { return false; }
        return CriticalProtectedServices.Contains(serviceName.Trim());
    }

    /// <summary>Indica si un servicio está protegido frente al debloat (críticos del SO o guardianes del framework).</summary>
    public static bool IsDebloatProtectedService(string serviceName) => DebloatGuards.IsProtectedService(serviceName);

    /// <summary>
    /// Per-call limit for each schtasks.exe invocation. With N CEIP tasks a batch item can wait up
    /// to N × 5 seconds on tasks alone.
    /// </summary>
    private static readonly TimeSpan TaskTimeout = TimeSpan.FromSeconds(5);

    private readonly IRegistryAccessor _registry;
    private readonly IProcessRunner _processRunner;
    private readonly ISafetyNetService? _safetyNetService;
    private readonly DebloatJournalRecorder? _recorder;
    private readonly DebloatServiceController _services;
    private readonly DebloatAppxManager _appx;
    private readonly DebloatStatusReader _status;

    /// <summary>Inicializa la instancia con los accesores de registro, de procesos y opcionalmente el journal de rollback.</summary>
    public Win11DebloatService(
        IRegistryAccessor registry,
        IProcessRunner processRunner,
        ISafetyNetService? safetyNetService = null,
        IRollbackJournal? journal = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _safetyNetService = safetyNetService;
        // Without a journal, registry writes are neither recorded nor undone on a mid-item
        // failure, and restore goes straight to documented defaults.
        _recorder = journal is null ? null : new DebloatJournalRecorder(_registry, journal);
        _services = new DebloatServiceController(_registry, _processRunner, _recorder);
        _appx = new DebloatAppxManager(_processRunner);
        _status = new DebloatStatusReader(_registry);
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Catálogo y escaneo
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Obtiene el catálogo completo con el estado actual de cada ítem, combinando el registro con el escaneo Appx en vivo.
    /// </summary>
    public async Task<IReadOnlyList<DebloatItem>> GetDebloatItemsAsync(CancellationToken cancellationToken = default)
    {
        // A null result means the Appx inventory could not be read. Cancellation still propagates
        // and is not turned into null.
        var installedPackages = await TryScanAsync(cancellationToken);

        var result = new List<DebloatItem>(DebloatCatalog.Count);
        foreach (var item in DebloatCatalog)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Catalog entries are records copied with their live status, so the static catalog
            // itself is never mutated.
            result.Add(item with { CurrentStatus = ResolveStatus(item, installedPackages) });
        }

        return result;
    }

    /// <summary>Escaneo dinámico tolerante a fallos: si no se puede consultar el inventario de paquetes
    /// devuelve <c>null</c>.</summary>
    private async Task<IReadOnlyList<string>?> TryScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _appx.TryScanInstalledAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private DebloatItemStatus ResolveStatus(DebloatItem item, IReadOnlyList<string>? installedPackages)
    {
        // Only application items with a package pattern are resolved through Appx. Everything
        // else, including applications without a pattern, reads its status from the registry.
        if (item.Category != DebloatCategory.Application || string.IsNullOrWhiteSpace(item.TargetPackagePattern))
        {
            return _status.Read(item.Key);
        }

        // Si no se pudo escanear, se presenta como "Habilitado" por defecto.
        if (installedPackages is null) { return DebloatItemStatus.Enabled; }
        // Any single matching installed package marks the item Enabled, meaning still present. No
        // match means it was removed.
        return installedPackages.Any(p => DebloatAppxManager.MatchesPattern(p, item.TargetPackagePattern!))
            ? DebloatItemStatus.Enabled
            : DebloatItemStatus.Disabled;
    }

    /// <summary>
    /// Obtiene la subcolección del catálogo incluida en el perfil especificado (Recomendado o Agresivo).
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Si <paramref name="profile"/> no es un valor de
    /// <see cref="DebloatProfile"/> conocido.</exception>
    public async Task<IReadOnlyList<DebloatItem>> GetProfileItemsAsync(
        DebloatProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the scan, so an undefined enum value fails fast without touching
        // Appx or the registry.
        RequireDefinedProfile(profile);
        var items = await GetDebloatItemsAsync(cancellationToken);
        // Any defined profile other than Recommended selects the Aggressive flag, so adding a
        // third profile value would silently use the Aggressive set.
        return profile == DebloatProfile.Recommended
            ? items.Where(i => i.IncludedInRecommended).ToList()
            : items.Where(i => i.IncludedInAggressive).ToList();
    }

    private static void RequireDefinedProfile(DebloatProfile profile)
    {
        if (!Enum.IsDefined(profile))
        {
            throw new ArgumentOutOfRangeException(nameof(profile), profile, "Perfil de debloat desconocido.");
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Aplicación (batch unificado con journal y continuidad por ítem)
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Aplica el perfil completo: punto de restauración preventivo y después la misma aplicación batch unificada.</summary>
    public async Task<DebloatOperationResult> ApplyProfileAsync(
        DebloatProfile profile,
        CancellationToken cancellationToken = default)
    {
        RequireDefinedProfile(profile);
        var warnings = new List<string>();
        // The restore point is attempted before the catalog scan and before any change. A failure
        // only adds a warning, and cancellation aborts before anything is applied.
        await TryCreateRestorePointAsync($"JaldeZo - Debloat Profile {profile}", warnings, cancellationToken);
        var items = await GetProfileItemsAsync(profile, cancellationToken);
        return await ApplyCoreAsync(items.Select(i => i.Key), warnings, cancellationToken);
    }

    /// <summary>Aplica el subconjunto seleccionado manualmente con punto de restauración preventivo y
    /// exactamente la misma semántica batch que el perfil.</summary>
    public async Task<DebloatOperationResult> ApplySelectedDebloatItemsAsync(
        IEnumerable<string> itemKeys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemKeys);
        var warnings = new List<string>();
        await TryCreateRestorePointAsync("JaldeZo - Debloat Manual Personalizado", warnings, cancellationToken);
        return await ApplyCoreAsync(itemKeys, warnings, cancellationToken);
    }

    /// <summary>Crea el punto de restauración preventivo; un fallo no bloquea la operación (el journal permite revertir cada cambio).</summary>
    private async Task TryCreateRestorePointAsync(string description, List<string> warnings, CancellationToken cancellationToken)
    {
        if (_safetyNetService is null) { return; }
        try
        {
            await _safetyNetService.CreateRestorePointAsync(description, RestorePointType.Restore, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            warnings.Add("No se pudo crear el punto de restauración (" + ex.Message + "); los cambios se podrán revertir desde el journal de JaldeZo.");
        }
    }

    /// <summary>
    /// Aplica una lista específica de ítems de debloat por sus claves únicas (batch unificado con journal).
    /// </summary>
    public Task<DebloatOperationResult> ApplyDebloatItemsAsync(
        IEnumerable<string> itemKeys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemKeys);
        // This entry point creates no restore point, unlike the profile and manual-selection
        // paths. It starts with an empty warning list.
        return ApplyCoreAsync(itemKeys, [], cancellationToken);
    }

    /// <summary>
    /// Núcleo batch de la aplicación: claves deduplicadas en orden estable y continuidad tras fallos parciales con
    /// contabilidad exacta (<c>ItemsApplied</c> = solo las claves aplicadas con éxito).
    /// </summary>
    private async Task<DebloatOperationResult> ApplyCoreAsync(
        IEnumerable<string> itemKeys,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var outcome = new BatchOutcome(warnings);
        await RunBatchAsync(itemKeys, ApplySingleItemAsync, "Failed to apply debloat item '", "Exception applying '", outcome, cancellationToken);
        return outcome.ToResult(applied: true);
    }

    /// <summary>Restaura ítems desde el journal o con los valores por defecto documentados, en batch unificado.</summary>
    public async Task<DebloatOperationResult> RestoreDebloatItemsAsync(
        IEnumerable<string> itemKeys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(itemKeys);
        var outcome = new BatchOutcome([]);
        await RunBatchAsync(itemKeys, RestoreSingleItemAsync, "Failed to restore debloat item '", "Exception restoring '", outcome, cancellationToken);
        return outcome.ToResult(applied: false);
    }

    /// <summary>
    /// Bucle batch compartido por aplicación y restauración: deduplicación estable, continuidad por ítem y
    /// propagación de los avisos parciales acumulados antes de una cancelación.
    /// </summary>
    private static async Task RunBatchAsync(
        IEnumerable<string> itemKeys,
        Func<string, DebloatItemContext, CancellationToken, Task<bool>> operation,
        string failureText,
        string exceptionText,
        BatchOutcome outcome,
        CancellationToken cancellationToken)
    {
        // Duplicates are dropped ordinally and case-sensitively in first-seen order, so
        // "a","b","a" runs a then b. Keys differing only in case are treated as separate items.
        foreach (var key in itemKeys.Distinct(StringComparer.Ordinal))
        {
            // Cancellation is checked between items, so items already finished stay applied and
            // counted in the outcome.
            cancellationToken.ThrowIfCancellationRequested();
            var context = new DebloatItemContext(key);
            try
            {
                var changed = await operation(key, context, cancellationToken);
                // A false return, meaning an unknown key or failed removal, counts as a failure
                // with a generic message, not an exception.
                outcome.Record(key, changed, changed ? null : failureText + key + "'.");
            }
            catch (OperationCanceledException)
            {
                // Warnings gathered by the item in progress are kept before rethrowing, so partial
                // undo reports are not lost on cancellation.
                outcome.Warnings.AddRange(context.Warnings);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception fails only this key, and the loop continues with the next
                // one.
                outcome.Record(key, false, exceptionText + key + "': " + ex.Message);
            }

            outcome.Warnings.AddRange(context.Warnings);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Appx
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Escanea las aplicaciones instaladas que coinciden con los patrones Appx del catálogo.</summary>
    public Task<IReadOnlyList<string>> ScanInstalledBloatwareAsync(CancellationToken cancellationToken = default) =>
        _appx.ScanInstalledAsync(cancellationToken);

    /// <summary>Elimina la aplicación que coincide con el patrón de paquete indicado.</summary>
    public Task<bool> RemoveBloatwareAppAsync(string packagePattern, CancellationToken cancellationToken = default) =>
        _appx.RemoveAsync(packagePattern, cancellationToken);

    // ─────────────────────────────────────────────────────────────────────────────
    // Aplicación y restauración por ítem
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Aplica un ítem de debloat: elimina la aplicación, activa el menú contextual clásico o aplica
    /// los cambios de registro y servicios registrándolos en el journal.</summary>
    private async Task<bool> ApplySingleItemAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        var item = DebloatCatalog.FirstOrDefault(i => i.Key == key);
        if (item is not null
            && item.Category == DebloatCategory.Application
            && !string.IsNullOrWhiteSpace(item.TargetPackagePattern))
        {
            // Asterisks are trimmed only at the ends of the catalog pattern, so "*Foo*" is passed
            // as "Foo".
            return await RemoveBloatwareAppAsync(item.TargetPackagePattern!.Trim('*'), cancellationToken);
        }

        // Crear la entrada CLSID\{86ca1aa0...}\InprocServer32 con valor por defecto vacío devuelve al
        // menú contextual de Windows 11 el estilo clásico de Windows 10.
        if (key == "animations.classic_context_menu")
        {
            // This write bypasses the journal and the already-set check, so restoring this key
            // relies on the documented-default branch that deletes the CLSID tree.
            _registry.SetValue(@"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "", "");
            return true;
        }

        try
        {
            return await ApplyRegistryOrServiceItemAsync(key, context, cancellationToken);
        }
        catch
        {
            // Ante un fallo a mitad del ítem se deshacen los cambios de registro ya registrados
            // y los fallos de esa reversión se informan como avisos.
            ReportUndoFailures(context);
            // Rethrown after the undo so RunBatchAsync records the key as failed. The error
            // message comes from the original exception.
            throw;
        }
    }

    /// <summary>Aplica un ítem de registro (con sus servicios y tareas asociados) o deshabilita un servicio del catálogo.</summary>
    private async Task<bool> ApplyRegistryOrServiceItemAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        // Registry tweaks take precedence. A key present in both tables is never handled as a
        // plain service disable.
        if (DebloatTweakTables.RegistryTweaks.TryGetValue(key, out var changes))
        {
            await WriteRegistryChangesAsync(context, changes, cancellationToken);
            await ApplyServiceAndTaskExtrasAsync(key, context, cancellationToken);
            return true;
        }

        if (!DebloatTweakTables.ServiceKeyToServiceName.TryGetValue(key, out var serviceName))
        {
            // A key found in neither table is not an error here. It surfaces as a generic "Failed
            // to apply" entry.
            return false;
        }

        if (IsDebloatProtectedService(serviceName))
        {
            // Protected services are rejected by throwing, which marks the item as failed instead
            // of silently skipping it.
            throw new InvalidOperationException(DebloatGuards.ProtectedServiceMessage(serviceName));
        }

        await _services.DisableAndStopAsync(context, serviceName, cancellationToken);
        return true;
    }

    /// <summary>Persiste en el journal y aplica los valores nuevos solo en los objetivos que de verdad cambian
    /// (los que ya tienen el valor nuevo no se registran ni se reescriben).</summary>
    private async Task WriteRegistryChangesAsync(
        DebloatItemContext context,
        IReadOnlyList<RegistryChange> changes,
        CancellationToken cancellationToken)
    {
        foreach (var change in changes)
        {
            // Targets that already hold the value are neither journaled nor rewritten, so
            // re-applying does not overwrite the journaled original with the applied value.
            if (!IsAlreadySet(change))
            {
                if (_recorder is not null)
                {
                    // The journal entry is written before the registry value so that a failing
                    // SetValue still leaves an undoable record.
                    await _recorder.RecordRegistryAsync(context, change.Key, change.Name, change.ApplyValue, cancellationToken);
                }

                _registry.SetValue(change.Key, change.Name, change.ApplyValue);
            }
        }
    }

    /// <summary>¿El objetivo ya tiene exactamente el valor nuevo (mismo tipo y misma serialización)?</summary>
    private bool IsAlreadySet(RegistryChange change)
    {
        var current = _registry.GetValue(change.Key, change.Name);
        // A missing value (null) always counts as different. Both CLR type and serialized form
        // must match, so an int 1 and a string "1" count as different.
        return current is not null
            && current.GetType() == change.ApplyValue.GetType()
            && RegistrySnapshot.Serialize(current) == RegistrySnapshot.Serialize(change.ApplyValue);
    }

    /// <summary>Deshace los cambios de registro registrados del ítem y reporta los fallos como avisos.</summary>
    private void ReportUndoFailures(DebloatItemContext context)
    {
        // Without a recorder nothing was journaled, so a mid-item failure leaves earlier writes of
        // the item in place.
        if (_recorder is null) { return; }
        foreach (var message in _recorder.UndoRegistry(context.Recorded))
        {
            context.Warn(message);
        }
    }

    /// <summary>Efectos adicionales del tweak: parada de servicios y deshabilitado de tareas programadas.</summary>
    private async Task ApplyServiceAndTaskExtrasAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        if (key == "telemetry.location_sensor")
        {
            await _services.DisableAndStopAsync(context, "lfsvc", cancellationToken); // Liberación de geolocalizador GPS
        }
        else if (key == "telemetry.ceip_tasks")
        {
            await _services.DisableAndStopAsync(context, "DiagTrack", cancellationToken);         // Servicio principal
            await _services.DisableAndStopAsync(context, "dmwappushservice", cancellationToken);  // Servicio acompañante de push
            // Services are stopped before the tasks are disabled. A missing task only produces a
            // warning, never an item failure.
            await ChangeCeipTasksAsync(context, "/disable", "deshabilitar", cancellationToken);
        }
    }

    private async Task ChangeCeipTasksAsync(DebloatItemContext context, string action, string verb, CancellationToken cancellationToken)
    {
        foreach (var task in DebloatTweakTables.CeipTasks)
        {
            // The task name is quoted because CEIP task paths contain spaces.
            var result = await _processRunner.RunAsync("schtasks.exe", $"/change /tn \"{task}\" {action}", TaskTimeout, false, cancellationToken);
            if (!result.IsSuccess)
            {
                context.Warn("no se pudo " + verb + " la tarea programada '" + task + "' (puede no existir en esta versión de Windows).");
            }
        }
    }

    /// <summary>Revierte un ítem desde el journal, con fallback a los valores por defecto documentados cuando está permitido.</summary>
    private async Task<bool> RestoreSingleItemAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        var item = DebloatCatalog.FirstOrDefault(i => i.Key == key);
        if (item is not null && item.Category == DebloatCategory.Application)
        {
            // Application removals are never reversible here. The exception marks the key as
            // failed with this message.
            throw new InvalidOperationException(
                "La aplicación '" + item.Name + "' no se puede reinstalar automáticamente; reinstálala desde Microsoft Store.");
        }

        if (_recorder is not null)
        {
            if (await _recorder.HasPendingAsync(key, cancellationToken))
            {
                // Las entradas restauradas se aceptan; si quedan fallidas y el fallback está permitido se aplican
                // los valores por defecto documentados con un aviso, y si no la restauración falla.
                var failed = await RestoreFromJournalAsync(key, context, cancellationToken);
                // Only complete journal success skips the documented-default pass.
                if (failed.Count == 0) { return true; } // journal restaurado por completo.

                var detail = string.Join("; ", failed.Select(r => r.Entry.Target + ": " + r.Message));
                // Defaults are tried only when every failed policy-override entry is marked
                // obsolete. Otherwise restore aborts without writing defaults.
                var fallback = CanFallBackToDefaults(failed) && await RestoreWithDocumentedDefaultsAsync(key, context, cancellationToken);
                if (fallback)
                {
                    context.Warnings.Add("Parte del journal de '" + key + "' no se pudo revertir (" + detail + "); "
                        + "se aplicaron los valores por defecto documentados. Puedes descartar esas entradas desde la pila de seguridad.");
                    return true;
                }

                throw new InvalidOperationException("No se pudo revertir desde el journal (" + detail + ").");
            }

            // With a recorder but no pending entries, an item not reading as Disabled is treated
            // as already original. Only an observed Disabled state falls through to defaults.
            if (_status.Read(key) != DebloatItemStatus.Disabled)
            {
                return true; // sin entrada ni cambio observable: ya está en el estado original.
            }
        }

        return await RestoreWithDocumentedDefaultsAsync(key, context, cancellationToken);
    }

    /// <summary>El fallback por defecto es aceptable solo si toda entrada fallida de anulación de política tiene un motivo de obsolescencia.</summary>
    private static bool CanFallBackToDefaults(IReadOnlyList<RollbackEntryResult> failed) =>
        failed.All(r => r.Entry.Kind != RollbackKind.PolicyOverride || r.ObsoleteReason is not null);

    /// <summary>
    /// Revierte un ítem desde el journal y rehabilita sus artifacts programados (tareas CEIP).
    /// Devuelve TODAS las entradas no restauradas: el llamador decide el fallback (o aborta sin él).
    /// </summary>
    private async Task<IReadOnlyList<RollbackEntryResult>> RestoreFromJournalAsync(
        string key,
        DebloatItemContext context,
        CancellationToken cancellationToken)
    {
        // Called only when a recorder exists, because the caller checks _recorder before reaching
        // this method.
        var results = await _recorder!.RollbackAsync(key, cancellationToken);
        var failures = results.Where(r => !r.Success).ToList();
        if (failures.Count > 0)
        {
            return failures;
        }

        // CEIP tasks are re-enabled only after every journal entry was restored. On partial
        // failure the defaults path re-enables them.
        if (key == "telemetry.ceip_tasks")
        {
            await ChangeCeipTasksAsync(context, "/enable", "rehabilitar", cancellationToken);
        }

        // The list is always empty at this point.
        return failures;
    }

    /// <summary>Restaura valores documentados por defecto de Windows y reactiva los servicios del núcleo telemétrico.</summary>
    private async Task<bool> RestoreWithDocumentedDefaultsAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        if (key == "animations.classic_context_menu")
        {
            // El estado por defecto es la ausencia de la rama CLSID: se borra entera.
            _registry.DeleteKeyTree(@"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}");
            return true;
        }

        if (DebloatTweakTables.RegistryTweaks.TryGetValue(key, out var changes))
        {
            foreach (var change in changes)
            {
                // Every RestoreValue is written unconditionally and without journaling, regardless
                // of the current value.
                _registry.SetValue(change.Key, change.Name, change.RestoreValue);
            }
            await RestoreServiceAndTaskExtrasAsync(key, context, cancellationToken);
            return true;
        }

        if (DebloatTweakTables.ServiceKeyToServiceName.TryGetValue(key, out var serviceName))
        {
            // Catalog services are restored to Manual start, not their possibly different original
            // start type.
            await _services.SetManualAsync(context, serviceName, cancellationToken);
            return true;
        }

        return false;
    }

    private async Task RestoreServiceAndTaskExtrasAsync(string key, DebloatItemContext context, CancellationToken cancellationToken)
    {
        if (key == "telemetry.location_sensor")
        {
            await _services.SetManualAsync(context, "lfsvc", cancellationToken);
        }
        else if (key == "telemetry.ceip_tasks")
        {
            // DiagTrack goes back to Automatic, while the other telemetry services go back to
            // Manual.
            await _services.SetAutomaticAsync(context, "DiagTrack", cancellationToken);
            await _services.SetManualAsync(context, "dmwappushservice", cancellationToken);
            await ChangeCeipTasksAsync(context, "/enable", "rehabilitar", cancellationToken);
        }
    }

    /// <summary>
    /// Estado agregado de un batch: contadores, claves exitosas/fallidas y errores, con exclusividad garantizada por construcción.
    /// </summary>
    private sealed class BatchOutcome(List<string> warnings)
    {
        public List<string> Successful { get; } = [];
        public List<string> Failed { get; } = [];
        public List<string> Errors { get; } = [];
        public List<string> Warnings { get; } = warnings;

        public void Record(string key, bool ok, string? error)
        {
            if (ok)
            {
                Successful.Add(key);
                return;
            }

            // A key is recorded in exactly one list. Failed keys always add one error line, so
            // Errors.Count equals Failed.Count.
            Failed.Add(key);
            Errors.Add(error ?? "Error desconocido en '" + key + "'.");
        }

        public DebloatOperationResult ToResult(bool applied)
        {
            return new DebloatOperationResult
            {
                Success = Failed.Count == 0,
                ItemsApplied = applied ? Successful.Count : 0,
                ItemsRestored = applied ? 0 : Successful.Count,
                SuccessfulKeys = Successful,
                FailedKeys = Failed,
                Errors = Errors,
                Warnings = Warnings
            };
        }
    }
}
