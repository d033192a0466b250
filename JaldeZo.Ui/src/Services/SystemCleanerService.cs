using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Models;

namespace JaldeZo.Ui.Services;

/// <summary>
/// Servicio seguro de limpieza de archivos temporales y liberación de espacio en disco.
/// Implementa eliminación segura de SHEmptyRecycleBin y barridos de directorios protegidos.
/// </summary>
public sealed class SystemCleanerService : ISystemCleaner
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI   = 0x00000002;
    private const uint SHERB_NOSOUND        = 0x00000004;

    private const string RecycleBinId = "recycle_bin";

    /// <summary>
    /// Estructura nativa interna para consultar información de la papelera de reciclaje.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct SHQUERYRBINFO
    {
        // Pointer-sized so the 64-bit layout gets the native padding after the DWORD.
        public nint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Métodos alternativos en caliente que permiten inyectar dobles de prueba para el Shell nativo
    /// sin tocar la papelera real del computador del usuario.
    /// </summary>
    private readonly JaldeZo.Ui.Platform.IUiDispatcher? _ui;
    private readonly Func<nint, string, uint, int>? _emptyRecycleBin;

    public SystemCleanerService(JaldeZo.Ui.Platform.IUiDispatcher? ui = null)
        : this(ui, null)
    {
    }

    internal SystemCleanerService(
        JaldeZo.Ui.Platform.IUiDispatcher? ui,
        Func<nint, string, uint, int>? emptyRecycleBin)
    {
        _ui = ui;
        _emptyRecycleBin = emptyRecycleBin;
    }

    // Captura del contexto de UI del llamador: se prioriza el IUiDispatcher inyectado; si no
    // existe, se usa el Dispatcher del hilo actual y, en su defecto, el SynchronizationContext.
    private UiMarshal CaptureUiMarshal()
        => new(_ui,
               Dispatcher.FromThread(Thread.CurrentThread),
               SynchronizationContext.Current);

    private static async Task DispatchUiAsync(UiMarshal marshal, Action apply)
    {
        // An injected dispatcher takes precedence over every other path, including the shutdown
        // check below. This lets tests run apply without WPF or App state.
        if (marshal.Ui is not null)
        {
            await marshal.Ui.InvokeAsync(apply).ConfigureAwait(false);
            return;
        }

        // Cierre iniciado: se abandona el despacho en vez de invocarlo.
        if (App.IsShuttingDown)
        {
            return;
        }

        Dispatcher? callerDispatcher = marshal.Dispatcher;
        // This is used only while the caller's dispatcher can still pump. A dispatcher whose
        // thread has died or whose shutdown has begun would never run the posted delegate, and the
        // await would hang.
        if (callerDispatcher is { HasShutdownStarted: false, HasShutdownFinished: false, Thread.IsAlive: true })
        {
            // Una invocación que ya está en el hilo de UI corre de forma sincrónica.
            if (callerDispatcher.CheckAccess())
            {
                apply();
            }
            else
            {
                try
                {
                    // Background priority queues the update behind pending input and render work
                    // on that dispatcher. Awaiting the operation's Task means an exception thrown
                    // by apply reaches this caller instead of staying on the dispatcher.
                    await callerDispatcher.InvokeAsync(apply, DispatcherPriority.Background).Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (callerDispatcher.HasShutdownStarted || callerDispatcher.HasShutdownFinished)
                {
                    // El cierre se inició entre las guardias y el post: la operación
                    // cancelada se abandona en vez de burbujear como excepción no observada.
                }
            }

            return;
        }

        if (marshal.Sync is not null)
        {
            // RunContinuationsAsynchronously keeps the code after the await off the UI thread that
            // completes the source, so the rest of the caller never runs inline inside the Post
            // callback.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Post is fire-and-forget, so the completion source carries both success and any
            // exception from apply back to the awaiting caller.
            marshal.Sync.Post(_ =>
            {
                try
                {
                    apply();
                    tcs.TrySetResult();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, null);
            await tcs.Task.ConfigureAwait(false);
            return;
        }

        // When no dispatcher or synchronization context was captured, the application dispatcher
        // is the last resort. It is used only once the app has started. Before that, apply runs
        // inline on the current thread. After start, if that dispatcher cannot pump, the update is
        // dropped silently.
        if (App.HasStarted)
        {
            Dispatcher? appDispatcher = Application.Current?.Dispatcher;
            if (appDispatcher is { HasShutdownStarted: false, HasShutdownFinished: false, Thread.IsAlive: true })
            {
                if (appDispatcher.CheckAccess())
                {
                    apply();
                }
                else
                {
                    try
                    {
                        await appDispatcher.InvokeAsync(apply, DispatcherPriority.Background).Task.ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) when (appDispatcher.HasShutdownStarted || appDispatcher.HasShutdownFinished || App.IsShuttingDown)
                    {
                        // El cierre se inició entre las guardias y el post: la operación
                        // cancelada se abandona en vez de burbujear como excepción no
                        // observada (idéntica guardia que la rama de marshal.Dispatcher).
                    }
                }
            }
        }
        else
        {
            // No application is running yet, so there is no UI thread to marshal to. apply runs on
            // whatever thread reaches this point.
            apply();
        }
    }

    private readonly record struct UiMarshal(
        JaldeZo.Ui.Platform.IUiDispatcher? Ui,
        Dispatcher? Dispatcher,
        SynchronizationContext? Sync);

    private sealed record ScanOutcome(long SizeBytes, int FileCount, string Status);

    private sealed record CleanItemOutcome(
        CleaningCategoryItem Item,
        long CategoryFreed,
        int FilesDeleted,
        int ItemsSkipped,
        string Status,
        string? LogEntry,
        bool ClearItemCounters);

    /// <summary>
    /// Escanea tamaños actuales de todas las categorías (incluye directorios multi-nivel e informe de bytes).
    /// </summary>
    public async Task<List<CleaningCategoryItem>> ScanJunkAsync(IProgress<string>? progress = null)
    {
        UiMarshal marshal = CaptureUiMarshal();

        // 1) Snapshot de los objetos de la UI en el thread de la interfaz (el scan no muta items).
        List<CleaningCategoryItem> targets = GetStandardCleaningTargets();
        // The effective paths are read here, on the calling thread, so that the background phase
        // works only on plain strings and never touches the item objects.
        var specs = targets.Select(item => (item, item.Id, item.Name, Paths: item.GetEffectivePaths())).ToList();

        // 2) Fase costosa en segundo plano puro: medición por paths y planes de estado ya decididos.
        List<ScanOutcome> outcomes = await Task.Run(() =>
        {
            var results = new List<ScanOutcome>(specs.Count);
            foreach ((_, string id, string name, IReadOnlyList<string> paths) in specs)
            {
                progress?.Report($"Escaneando: {name}...");
                results.Add(ScanCategorySpec(id, paths));
            }

            return results;
        }).ConfigureAwait(false);

        // 3) Aplicación de los resultados sobre los objetos en el thread de la UI.
        await DispatchUiAsync(marshal, () =>
        {
            // outcomes are index-aligned with targets because the background loop adds exactly one
            // result per spec, in the same order.
            for (var i = 0; i < targets.Count; i++)
            {
                CleaningCategoryItem target = targets[i];
                ScanOutcome outcome = outcomes[i];
                target.SizeBytes = outcome.SizeBytes;
                target.FileCount = outcome.FileCount;
                target.Status = outcome.Status;
            }
        }).ConfigureAwait(false);

        return targets;
    }

    /// <summary>
    /// Ejecuta limpieza purgando rutas reales del disco o vaciando la papelera de reciclaje.
    /// Acumula bytes liberados manejando filas en uso u omitidas con gracia.
    /// </summary>
    public async Task<CleaningReport> CleanJunkAsync(IEnumerable<CleaningCategoryItem> itemsToClean, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(itemsToClean);

        UiMarshal marshal = CaptureUiMarshal();

        // 1) Snapshot: los items seleccionados y sus datos de purga (los valores exigidos se leen
        //    aquí, en el thread de la UI, para que la fase costosa no toque objetos de la UI).
        var workItems = itemsToClean.Where(i => i.IsSelected && i.SizeBytes > 0)
            .Select(i => (i, i.Id, i.Name, i.Category, i.SizeBytes, i.FileCount, Paths: i.GetEffectivePaths())).ToList();

        // 2) Fase costosa en segundo plano puro: vaciado de la papelera y borrado por paths.
        (List<CleanItemOutcome> outcomes, long totalFreed, int totalDeleted, int totalSkipped, List<string> logs) = await Task.Run(() =>
        {
            long freed = 0;
            var deleted = 0;
            var skipped = 0;
            var collectedLogs = new List<string>();
            var results = new List<CleanItemOutcome>(workItems.Count);
            foreach (var (item, id, name, category, sizeBytes, fileCount, paths) in workItems)
            {
                progress?.Report($"Limpiando {name}...");
                CleanItemOutcome outcome = CleanSingleCategory(item, id, category, name, sizeBytes, fileCount, paths);
                freed += outcome.CategoryFreed;
                deleted += outcome.FilesDeleted;
                skipped += outcome.ItemsSkipped;
                if (!string.IsNullOrEmpty(outcome.LogEntry))
                {
                    collectedLogs.Add(outcome.LogEntry);
                }

                results.Add(outcome);
            }

            return (results, freed, deleted, skipped, collectedLogs);
        }).ConfigureAwait(false);

        // 3) Aplicación de los resultados sobre los objetos en el thread de la UI (recálculo
        //    incremental natural, como en ScanJunkAsync).
        await DispatchUiAsync(marshal, () =>
        {
            foreach (CleanItemOutcome outcome in outcomes)
            {
                CleaningCategoryItem item = outcome.Item;
                // The recycle bin reports its counters as cleared, so they are set to zero rather
                // than decremented.
                if (outcome.ClearItemCounters)
                {
                    item.SizeBytes = 0L;
                    item.FileCount = 0;
                }
                else if (outcome.CategoryFreed > 0 || outcome.FilesDeleted > 0)
                {
                    // The result is clamped at zero because the bytes freed during cleaning can
                    // exceed the size measured by the earlier scan. For example, a size of 100
                    // with 150 bytes freed shows 0, not -50.
                    item.SizeBytes = Math.Max(0, item.SizeBytes - outcome.CategoryFreed);
                    item.FileCount = Math.Max(0, item.FileCount - outcome.FilesDeleted);
                }

                // An empty status, used when no path existed, leaves the item's current status
                // unchanged.
                if (!string.IsNullOrEmpty(outcome.Status))
                {
                    item.Status = outcome.Status;
                }
            }
        }).ConfigureAwait(false);

        return new CleaningReport(totalFreed, totalDeleted, totalSkipped, logs);
    }

    /// <summary>
    /// Analiza el mapa de espacio en disco del volumen recorriendo carpetas principales,
    /// usuario y talleres multimedia para determinar tamaños en bytes y directorios gigantes.
    /// </summary>
    public async Task<(DriveSpaceSummary Summary, List<LargeFolderItem> Folders)> AnalyzeDriveSpaceAsync(string driveLetter, IProgress<string>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driveLetter);

        return await Task.Run(() =>
        {
            // This accepts "C:", "C:\" or "C:\\". Each becomes "C:\".
            string rootPath = driveLetter.TrimEnd('\\') + "\\";
            var driveInfo = new DriveInfo(rootPath);

            var summary = new DriveSpaceSummary
            {
                DriveLetter = rootPath,
                VolumeLabel = string.IsNullOrEmpty(driveInfo.VolumeLabel) ? "Disco Local" : driveInfo.VolumeLabel,
                TotalBytes = driveInfo.TotalSize,
                FreeBytes = driveInfo.AvailableFreeSpace
            };

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return AnalyzeDriveSpaceCore(rootPath, userProfile, localAppData, summary, progress);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Núcleo síncrono del mapeo de espacio (usuario y AppData se inyectan por parámetros).
    /// Mide cada directorio con una sola pasada de <see cref="SafeMeasureDirectorySinglePass"/>,
    /// EXCLUYENDO del directorio de perfiles las carpetas del usuario ya medidas por separado,
    /// para no contarlas dos veces. La poda ocurre durante el recorrido del padre usando claves
    /// normalizadas por <c>GetFullPath</c> sin barra final.
    /// </summary>
    internal (DriveSpaceSummary Summary, List<LargeFolderItem> Folders) AnalyzeDriveSpaceCore(
        string rootPath,
        string? userProfilePath,
        string? localAppDataPath,
        DriveSpaceSummary? summaryOverride = null,
        IProgress<string>? progress = null)
    {
        // The root is normalized to exactly one trailing backslash. This is the form both
        // IsPathUnderRoot and the top-level enumeration expect.
        string trimmedRoot = rootPath.TrimEnd('\\', '/');
        string normalizedRootWithBackslash = trimmedRoot + "\\";

        var summary = summaryOverride ?? new DriveSpaceSummary
        {
            DriveLetter = normalizedRootWithBackslash,
            VolumeLabel = "Disco Local",
            TotalBytes = 0L,
            FreeBytes = 0L
        };

        var foldersToScan = new List<(string Path, string Name, string Category)>();
        var userRootKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Las carpetas del usuario medidas por separado se retiran del directorio padre:
        // la poda ocurre durante el recorrido del padre.
        if (!string.IsNullOrWhiteSpace(userProfilePath) && IsPathUnderRoot(userProfilePath, normalizedRootWithBackslash))
        {
            var userFolders = new[]
            {
                (Path.Combine(userProfilePath, "Downloads"), "Descargas", "Usuario - Descargas"),
                (Path.Combine(userProfilePath, "Documents"), "Documentos", "Usuario - Documentos"),
                (Path.Combine(userProfilePath, "Videos"), "Videos", "Usuario - Multimedia"),
                (Path.Combine(userProfilePath, "Pictures"), "Imágenes", "Usuario - Multimedia"),
                (Path.Combine(userProfilePath, "Desktop"), "Escritorio", "Usuario - Escritorio"),
                (localAppDataPath ?? string.Empty, "AppData Local", "Caché & Datos de Apps")
            };

            foreach ((string path, string name, string category) in userFolders)
            {
                if (!string.IsNullOrWhiteSpace(path) && IsPathUnderRoot(path, normalizedRootWithBackslash) && Directory.Exists(path))
                {
                    foldersToScan.Add((path, name, category));
                    // The key is stored with GetFullPath and no trailing separator, matching the
                    // form NormalizeDirKey produces while walking the parent. Any other form would
                    // fail to prune and the folder would be counted twice.
                    userRootKeys.Add(NormalizeDirKey(path));
                }
            }
        }

        var candidateFolders = new List<(string Path, string Name, string Category, ISet<string>? Excluded)>();
        if (Directory.Exists(normalizedRootWithBackslash))
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(normalizedRootWithBackslash))
                {
                    var dInfo = new DirectoryInfo(dir);
                    // A junction at the root, such as a legacy profile link, is skipped so that
                    // its target is not measured under a second name.
                    if ((dInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    string name = dInfo.Name;
                    // Folders whose names start with "$" and System Volume Information are left
                    // out by name, before any size is read.
                    if (name.StartsWith("$", StringComparison.Ordinal) || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string category = name.ToLowerInvariant() switch
                    {
                        "windows" => "Sistema Operativo",
                        "program files" or "program files (x86)" => "Programas Instalados",
                        "users" or "usuarios" => "Perfiles de Usuario",
                        "programdata" => "Datos de Programas",
                        _ => "Directorio Raíz"
                    };

                    // Users/usuarios se recorren podando las subcarpetas ya medidas arriba.
                    ISet<string>? excluded = category == "Perfiles de Usuario" && userRootKeys.Count > 0
                        ? userRootKeys
                        : null;
                    candidateFolders.Add((dir, name, category, excluded));
                }
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                NoteSkipped(ex);
            }
        }

        // Directorios de usuario se miden sin exclusiones: ningún padre los poda.
        foreach ((string path, string name, string category) in foldersToScan)
        {
            candidateFolders.Add((path, name, category, null));
        }

        var largeFolders = new List<LargeFolderItem>(candidateFolders.Count);
        foreach ((string path, string name, string category, ISet<string>? excluded) in candidateFolders)
        {
            progress?.Report($"Calculando tamaño: {name}...");
            try
            {
                (long sizeBytes, int fileCount) = SafeMeasureDirectorySinglePass(new DirectoryInfo(path), excluded);
                // The percentage is computed against total size. For example, 50 GB on a 500 GB
                // volume gives 10.0. A total of zero, as in the default summary, yields 0 instead
                // of dividing by zero.
                double percentOfDrive = summary.TotalBytes > 0
                    ? (double)sizeBytes / summary.TotalBytes * 100.0
                    : 0;
                largeFolders.Add(new LargeFolderItem
                {
                    Path = path,
                    Name = name,
                    Category = category,
                    SizeBytes = sizeBytes,
                    PercentOfDrive = percentOfDrive,
                    FileCount = fileCount
                });
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                NoteSkipped(ex);
            }
        }

        // The results are sorted largest first. A folder that failed to measure is missing from
        // the list rather than listed at zero.
        return (summary, largeFolders.OrderByDescending(f => f.SizeBytes).ToList());
    }

    /// <summary>
    /// Medición iterativa en una sola pasada sobre el árbol real: usa un <c>Stack</c> en vez de
    /// recursión y cuenta bytes y archivos (con tope de conteo) a la vez. Se omiten los puntos de
    /// reanálisis (junction point/symlink), que sumarían el destino entero o entrarían en bucle
    /// sobre rutas circulares, y se podan los subárboles de <paramref name="excludedSubtrees"/>
    /// comparando el path completo normalizado.
    /// </summary>
    internal static (long SizeBytes, int FileCount) SafeMeasureDirectorySinglePass(
        DirectoryInfo rootDir, ISet<string>? excludedSubtrees = null)
    {
        // A missing root or a root that is itself a reparse point measures as (0, 0) without any
        // enumeration.
        if (!rootDir.Exists || (rootDir.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return (0, 0);
        }

        long totalSize = 0;
        var fileCount = 0;

        // Se ignoran elementos inaccesibles y puntos de reanálisis en las subcarpetas; el
        // padre reparse-point ya retorna vacío arriba.
        var enumOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // An explicit stack keeps deep trees from overflowing the call stack. The traversal order
        // is depth-first but is irrelevant to the totals.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(rootDir);

        while (pending.Count > 0)
        {
            DirectoryInfo current = pending.Pop();
            // Subárbol excluido: ya se mide por separado.
            if (excludedSubtrees?.Contains(NormalizeDirKey(current.FullName)) == true)
            {
                continue;
            }

            try
            {
                foreach (FileInfo file in current.EnumerateFiles("*", enumOptions))
                {
                    try
                    {
                        totalSize += file.Length;
                        // Conteo limitado a 250000 elementos.
                        if (fileCount < 250000)
                        {
                            fileCount++;
                        }
                    }
                    catch (Exception ex) when (IsFileSystemError(ex))
                    {
                        NoteSkipped(ex);
                    }
                }

                foreach (DirectoryInfo sub in current.EnumerateDirectories("*", enumOptions))
                {
                    // This is a second guard on top of AttributesToSkip. It keeps a directory from
                    // being pushed if it still reports the reparse attribute.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    if (excludedSubtrees?.Contains(NormalizeDirKey(sub.FullName)) == true)
                    {
                        continue;
                    }

                    pending.Push(sub);
                }
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                // A failure while enumerating one directory loses only that directory's remaining
                // entries. Totals already added and other pending directories are kept.
                NoteSkipped(ex);
                // Parcial y honesto: se retiene lo acumulado del resto de la rama.
            }
        }

        return (totalSize, fileCount);
    }

    /// <summary>
    /// Ejecuta el vaciado de la papelera en un apartment STA: el thread pool es MTA y
    /// SHEmptyRecycleBin activa componentes COM que requieren STA.
    /// </summary>
    internal static int RunEmptyRecycleBinOnSta(Func<int> invoker)
    {
        ArgumentNullException.ThrowIfNull(invoker);
        // A caller that is already on an STA thread, such as the UI thread, runs the invoker
        // directly without creating a thread.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return invoker();
        }

        var hr = 0;
        Exception? captured = null;
        var staThread = new Thread(() =>
        {
            try
            {
                hr = invoker();
            }
            catch (Exception ex)
            {
                captured = ex;
            }
        });
        // The apartment state must be set before Start. It cannot be changed after the thread is
        // running.
        staThread.SetApartmentState(ApartmentState.STA);
        // As a background thread it cannot keep the process alive if the app exits while the shell
        // call is blocked.
        staThread.IsBackground = true;
        staThread.Start();
        // Join blocks the calling thread-pool thread until the empty finishes. hr and captured are
        // read only after Join, so the writes made on the STA thread are visible.
        staThread.Join();
        if (captured is not null)
        {
            // Preserva el stack del thread efímero STA al relanzar.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(captured).Throw();
        }

        return hr;
    }

    /// <summary>
    /// Resuelve rutas de caché Chromium para Default y todos los perfiles adicionales (Profile *).
    /// </summary>
    internal static IReadOnlyList<string> ResolveChromiumCachePaths(string userDataRoot)
    {
        var paths = new List<string>();
        // Default is always included even when it does not exist. Non-existent paths are filtered
        // out later by the callers.
        var profileDirs = new List<string> { Path.Combine(userDataRoot, "Default") };
        try
        {
            if (Directory.Exists(userDataRoot))
            {
                // Only directories matching "Profile *" are added. Other sibling folders under
                // User Data are ignored.
                foreach (string profileDir in Directory.GetDirectories(userDataRoot, "Profile *"))
                {
                    if (!profileDirs.Contains(profileDir, StringComparer.OrdinalIgnoreCase))
                    {
                        profileDirs.Add(profileDir);
                    }
                }
            }
        }
        catch (Exception ex) when (IsFileSystemError(ex))
        {
            NoteSkipped(ex);
        }

        foreach (string profile in profileDirs)
        {
            paths.Add(Path.Combine(profile, "Cache"));
            paths.Add(Path.Combine(profile, "Code Cache"));
            paths.Add(Path.Combine(profile, "GPUCache"));
        }

        return paths;
    }

    /// <summary>
    /// Resuelve cachés de Firefox: Profiles\*\cache2\entries en LocalAppData y Roaming.
    /// </summary>
    internal static IReadOnlyList<string> ResolveFirefoxCachePaths(string roamingAppData, string localAppData)
    {
        var paths = new List<string>();
        string[] profilesRoots =
        {
            Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles"),
            Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles")
        };
        // Distinct guards against both roots resolving to the same folder, which would list every
        // profile's cache twice.
        foreach (string profilesRoot in profilesRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(profilesRoot))
                {
                    continue;
                }

                foreach (string profileDir in Directory.GetDirectories(profilesRoot))
                {
                    // The entries path is added without checking that it exists. The scan and
                    // clean phases drop missing paths.
                    paths.Add(Path.Combine(profileDir, "cache2", "entries"));
                }
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                NoteSkipped(ex);
            }
        }

        return paths;
    }

    /// <summary>
    /// Fase de medición de un spec (segura en cualquier thread: solo Shell/disco).
    /// Errores de sistema de archivos se traducen a honestos resultados de estado.
    /// </summary>
    private ScanOutcome ScanCategorySpec(string id, IReadOnlyList<string> paths)
    {
        if (id == RecycleBinId)
        {
            try
            {
                // cbSize must be set before the call. With a pointer-sized cbSize and Pack = 4 the
                // struct is 20 bytes in a 32-bit process and 24 in a 64-bit one, and the shell uses
                // this field to recognize the layout.
                var rbInfo = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
                // A null root queries the recycle bins of all drives together.
                int hr = SHQueryRecycleBin(null, ref rbInfo);
                if (hr == 0)
                {
                    // The native count is 64-bit and is clamped to int.MaxValue to fit FileCount.
                    var clampedCount = (int)Math.Min(rbInfo.i64NumItems, int.MaxValue);
                    string rbStatus = clampedCount > 0 ? $"{clampedCount} archivo(s) en papelera" : "Vacía";
                    return new ScanOutcome(rbInfo.i64Size, clampedCount, rbStatus);
                }

                // Any non-zero HRESULT is shown as "Vacía" with zero size, not as an error.
                return new ScanOutcome(0L, 0, "Vacía");
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                NoteSkipped(ex);
                return new ScanOutcome(0L, 0, "No accesible");
            }
        }

        // Duplicates are removed case-insensitively, so one folder listed twice is measured once.
        var validPaths = paths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (validPaths.Count == 0)
        {
            return new ScanOutcome(0L, 0, "Ruta no presente");
        }

        long sizeBytes = 0;
        var fileCount = 0;
        try
        {
            foreach (string path in validPaths)
            {
                (long dirSize, int dirCount) = SafeMeasureDirectorySinglePass(new DirectoryInfo(path));
                sizeBytes += dirSize;
                fileCount += dirCount;
            }

            string status = fileCount > 0 ? $"{fileCount} elemento(s) encontrados" : "Limpio";
            return new ScanOutcome(sizeBytes, fileCount, status);
        }
        catch (Exception ex)
        {
            // The partial size and count gathered before the failure are kept in the outcome
            // together with the error message.
            return new ScanOutcome(sizeBytes, fileCount, "Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Fase de borrado de un item (segura en thread pool: solo disco). Los eventos de log se
    /// devuelven en el resultado en vez de publicarse dentro; CleanJunkAsync aplica los
    /// contadores y el estado sobre el item en el thread de la UI.
    /// </summary>
    private CleanItemOutcome CleanSingleCategory(CleaningCategoryItem item, string id, string category, string name, long initialSizeBytes, int initialFileCount, IReadOnlyList<string> paths)
    {
        if (id == RecycleBinId)
        {
            try
            {
                // The injected delegate replaces the shell call, so tests never empty the real
                // recycle bin.
                Func<nint, string, uint, int> emptyRecycleBin = _emptyRecycleBin ?? SHEmptyRecycleBin;
                uint flags = SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND;
                // A null root with these flags empties the bins of all drives, with no
                // confirmation, progress window or sound.
                int hr = RunEmptyRecycleBinOnSta(() => emptyRecycleBin(nint.Zero, null!, flags));
                if (hr == 0)
                {
                    string rbLog = "[Papelera] Vaciada exitosamente (" + CleaningCategoryItem.FormatBytes(initialSizeBytes) + " liberados).";
                    // La papelera se vacía entera: los contadores del item se ponen a cero
                    // (ClearItemCounters) en CleanJunkAsync.
                    return new CleanItemOutcome(item, initialSizeBytes, initialFileCount, 0, "Vaciada", rbLog, true);
                }

                // On failure the item keeps its current status and counters. Only a log entry
                // records the HRESULT.
                return new CleanItemOutcome(item, 0L, 0, 0, item.Status, $"[Papelera] No se pudo vaciar (código 0x{hr:X8}).", false);
            }
            catch (Exception ex)
            {
                // La papelera bloqueada/ausente no aborta el barrido.
                return new CleanItemOutcome(item, 0L, 0, 0, item.Status, "[Papelera] Error al vaciar: " + ex.Message, false);
            }
        }

        long freedBytes = 0;
        var deletedFiles = 0;
        var skippedFiles = 0;
        var anyPathHandled = false;

        var validPaths = paths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only the top level of each path is enumerated. Subfolders are removed whole by the
        // recursive delete, and reparse points at that level are neither deleted nor followed.
        var cleanEnumOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        foreach (string path in validPaths)
        {
            // This is set as soon as any valid path exists, even if every file in it is skipped.
            // The status then still becomes "Purga completada".
            anyPathHandled = true;
            var dInfo = new DirectoryInfo(path);

            try
            {
                foreach (FileInfo file in dInfo.EnumerateFiles("*", cleanEnumOptions))
                {
                    try
                    {
                        // The length is read before deletion, and freedBytes only grows after
                        // Delete succeeds, so failed files never count as freed.
                        long fSize = file.Length;
                        // Attributes are reset to Normal first because a read-only file cannot be
                        // deleted this way.
                        file.Attributes = FileAttributes.Normal;
                        file.Delete();
                        freedBytes += fSize;
                        deletedFiles++;
                    }
                    catch (Exception ex) when (IsFileSystemError(ex))
                    {
                        NoteSkipped(ex);
                        skippedFiles++;
                    }
                }

                foreach (DirectoryInfo subDir in dInfo.EnumerateDirectories("*", cleanEnumOptions))
                {
                    try
                    {
                        (long subDirSize, int subDirCount) = SafeMeasureDirectorySinglePass(subDir, null);
                        subDir.Delete(recursive: true);
                        freedBytes += subDirSize;
                        // An empty subfolder still counts as one deleted item. Its count comes
                        // from the measurement, so it is capped the same way.
                        deletedFiles += Math.Max(1, subDirCount);
                    }
                    catch (Exception ex) when (IsFileSystemError(ex))
                    {
                        NoteSkipped(ex);
                        skippedFiles++;
                    }
                }
            }
            catch (Exception ex) when (IsFileSystemError(ex))
            {
                NoteSkipped(ex);
                skippedFiles++;
            }
        }

        if (!anyPathHandled)
        {
            // An empty status and a null log tell CleanJunkAsync to leave the item unchanged.
            return new CleanItemOutcome(item, 0L, 0, 0, string.Empty, null, false);
        }

        return new CleanItemOutcome(item, freedBytes, deletedFiles, skippedFiles, "Purga completada", $"[{category}] {name}: Limpieza finalizada.", false);
    }

    // Métodos auxiliares

    private static bool IsFileSystemError(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException or COMException;

    /// <summary>
    /// This is a plain prefix test on the full path. Both sides must already be normalized, with
    /// the root ending in a backslash.
    /// </summary>
    private static bool IsPathUnderRoot(string path, string normalizedRoot)
        => Path.GetFullPath(path).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);

    // Clave normalizada de directorio para la poda de subárboles: GetFullPath sin barra final.
    private static string NormalizeDirKey(string path)
        => Path.GetFullPath(path).TrimEnd('\\', '/');

    // Log interno: deja rastro del elemento omitido en vez de descartarlo en silencio.
    private static void NoteSkipped(Exception ex)
        => System.Diagnostics.Trace.TraceInformation("SystemCleanerService: elemento omitido ({0}): {1}", ex.GetType().Name, ex.Message);

    /// <summary>
    /// The browser profile paths are resolved at call time, so profiles created since the last scan
    /// are picked up on the next scan.
    /// </summary>
    private static List<CleaningCategoryItem> GetStandardCleaningTargets()
    {
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        string edgeUserData = Path.Combine(localAppData, "Microsoft", "Edge", "User Data");
        IReadOnlyList<string> edgeCachePaths = ResolveChromiumCachePaths(edgeUserData);

        string chromeUserData = Path.Combine(localAppData, "Google", "Chrome", "User Data");
        IReadOnlyList<string> chromeCachePaths = ResolveChromiumCachePaths(chromeUserData);

        IReadOnlyList<string> firefoxCachePaths = ResolveFirefoxCachePaths(roamingAppData, localAppData);

        return new List<CleaningCategoryItem>
        {
            new()
            {
                Id = "user_temp",
                Category = "Temporales",
                Name = "Archivos Temporales de Usuario (%TEMP%)",
                Description = "Archivos residuales de instaladores, descompresores y apps cerradas.",
                TargetPath = Path.GetTempPath(),
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "win_temp",
                Category = "Temporales",
                Name = "Archivos Temporales del Sistema (Windows Temp)",
                Description = "Temporales generados por servicios del sistema y actualizaciones del SO.",
                TargetPath = Path.Combine(windir, "Temp"),
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "wu_cache",
                Category = "Windows Update",
                Name = "Caché de Descargas de Windows Update",
                Description = "Instaladores ya aplicados en SoftwareDistribution\\Download.",
                TargetPath = Path.Combine(windir, "SoftwareDistribution", "Download"),
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "wer_reports",
                Category = "Diagnósticos",
                Name = "Informes de Error y Crash Dumps de Windows (WER)",
                Description = "Volcados de errores y reportes que ya fueron transmitidos o descartados.",
                TargetPath = Path.Combine(localAppData, "CrashDumps"),
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "explorer_thumbs",
                Category = "Explorador",
                Name = "Caché de Miniaturas del Explorador",
                Description = "Bases de datos de miniaturas que se regeneran automáticamente según necesidad.",
                TargetPath = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"),
                SafetyBadge = "Recomendado"
            },
            new()
            {
                Id = "edge_cache",
                Category = "Navegadores",
                Name = "Caché Web de Microsoft Edge",
                Description = "Archivos web en caché, Code Cache y GPUCache en todos los perfiles de Edge.",
                TargetPath = Path.Combine(edgeUserData, "Default", "Cache"),
                TargetPaths = edgeCachePaths,
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "chrome_cache",
                Category = "Navegadores",
                Name = "Caché Web de Google Chrome",
                Description = "Caché temporal, Code Cache y GPUCache en todos los perfiles de Chrome.",
                TargetPath = Path.Combine(chromeUserData, "Default", "Cache"),
                TargetPaths = chromeCachePaths,
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = "firefox_cache",
                Category = "Navegadores",
                Name = "Caché Web de Mozilla Firefox",
                Description = "Caché de disco en los perfiles de Firefox (Profiles\\*\\cache2\\entries).",
                TargetPath = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles"),
                TargetPaths = firefoxCachePaths,
                SafetyBadge = "100% Seguro"
            },
            new()
            {
                Id = RecycleBinId,
                Category = "Papelera",
                Name = "Papelera de Reciclaje",
                Description = "Archivos descartados que continúan ocupando espacio en todas las unidades.",
                TargetPath = "RecycleBin://",
                SafetyBadge = "100% Seguro"
            }
        };
    }
}
