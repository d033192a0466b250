/*
 * Scans known temporary, crash, log, thumbnail and download locations for cleanup candidates, then
 * deletes a chosen list of them. ScanAsync runs ScanCore on a worker thread, which runs one scan
 * routine for each requested category flag. Each routine feeds files and folders into a
 * ScanContext, which records per-path read errors instead of failing the whole scan. CleanAsync
 * and CleanAllAsync pass items through CleanCore and TryDelete, which check each path against the
 * category's roots before Delete removes it. The path overrides and the injected clock are shared
 * by scanning and cleaning, so candidates are checked against the same roots they were found
 * under.
 */
using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Scans and removes junk files from known temporary locations. Every candidate is
/// filtered through <see cref="CleanupSafetyValidator"/> before deletion.
/// All file-system access is tolerant of individual failures; failures are
/// collected and returned to the caller.
/// </summary>
public sealed class DeepCleanerService : IDeepCleanerService
{
    /// <summary>
    /// Flag union used only by EstimateJunkBytesAsync. It leaves out Downloads, WindowsUpdateCache
    /// and WindowsLogs, so the estimate never scans those locations.
    /// </summary>
    private const CleanupCategory JunkCategories =
        CleanupCategory.UserTemporary | CleanupCategory.SystemTemporary | CleanupCategory.CrashDumps | CleanupCategory.ThumbnailCache;

    private readonly IFileSystemAccessor _fileSystem;
    private readonly CleanupPathOverrides? _pathOverrides;
    private readonly ICleanupFileInspector _inspector;
    private readonly IRecycleBinService _recycleBin;
    /// <summary>
    /// Clock used for the report's ScannedAt stamp and the Downloads age cutoff, so tests can fix
    /// "now".
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// Same as the progress overload with no progress reporting.
    /// </summary>
    public Task<CleanupExecutionResult> CleanAsync(
        IReadOnlyList<CleanupTargetItem> items,
        CancellationToken cancellationToken = default)
        => CleanAsync(items, null, cancellationToken);

    public Task<CleanupExecutionResult> CleanAsync(
        IReadOnlyList<CleanupTargetItem> items,
        IProgress<CleanupProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Runs before Task.Run, so a null list throws to the caller directly instead of coming
        // back as a faulted task.
        ArgumentNullException.ThrowIfNull(items);

        // Uses only the constructor's overrides, so roots for validation come from there and not
        // from any per-scan options.
        return Task.Run(() => CleanCore(items, _pathOverrides, progress, cancellationToken), cancellationToken);
    }

    public async Task<CleanupExecutionResult> CleanAllAsync(
        CleanupScanOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Downloads are never removed without the explicit, confirmed per-item flow —
        // an unattended clean all keeps user data safe.
        var report = await ScanAsync(options, cancellationToken).ConfigureAwait(false);
        // Drops Downloads even when the options asked for them, so an unattended run can never
        // send downloads to the recycle bin.
        var unattended = report.Items.Where(i => i.Category != CleanupCategory.Downloads).ToList();
        // Uses the same override precedence as ScanCore, so each item is validated against the
        // roots it was found under.
        var overrides = options?.PathOverrides ?? _pathOverrides;

        return await Task.Run(() => CleanCore(unattended, overrides, null, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    private CleanupExecutionResult CleanCore(
        IReadOnlyList<CleanupTargetItem> items,
        CleanupPathOverrides? overrides,
        IProgress<CleanupProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        long bytesCleaned = 0;
        int filesDeleted = 0, directoriesDeleted = 0;
        var failures = new List<CleanupFailure>();
        var errors = new List<string>();

        // Cancellation is checked before each item and throws out of the loop. Items already
        // deleted stay deleted, and no partial result is returned.
        for (var i = 0; i < items.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[i];

            // Unselected items are skipped but still counted in progress. Freed bytes come from
            // the SizeBytes recorded at scan time, not from a new measurement.
            if (item.IsSelected && TryDelete(item, overrides, failures, errors))
            {
                bytesCleaned += item.SizeBytes;
                if (item.IsDirectory) directoriesDeleted++;
                else filesDeleted++;
            }

            // Reported after every item, whether it was skipped, deleted or failed. Three items
            // give 1/3, 2/3, 3/3.
            progress?.Report(new CleanupProgress(i + 1, items.Count, item.Path, bytesCleaned));
        }

        stopwatch.Stop();
        // Success reflects failures only. An empty or fully unselected list gives Success true
        // with zero counts.
        return new CleanupExecutionResult
        {
            Success = failures.Count == 0,
            BytesCleaned = bytesCleaned,
            FilesDeleted = filesDeleted,
            DirectoriesDeleted = directoriesDeleted,
            Failures = failures,
            Errors = errors,
            Duration = stopwatch.Elapsed
        };
    }

    private bool TryDelete(
        CleanupTargetItem item,
        CleanupPathOverrides? overrides,
        List<CleanupFailure> failures,
        List<string> errors)
    {
        // Roots come from the item's own category, so the safety check runs against that
        // category's locations before anything is touched. A rejection adds a failure but no entry
        // to errors.
        var roots = CleanupRoots.ForFlags(item.Category, overrides);
        var rejection = CleanupSafetyValidator.GetRejectionReason(item.Path, roots, _inspector.IsReparsePoint);
        if (rejection is not null)
        {
            failures.Add(new CleanupFailure(item.Path, "Deletion blocked: " + rejection));
            return false;
        }

        try
        {
            Delete(item);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            failures.Add(new CleanupFailure(item.Path, ex.Message));
            // Failures keep only the short message, while errors keep the full exception text,
            // including the stack trace.
            errors.Add($"{item.Path}: {ex}");
            return false;
        }
    }

    private void Delete(CleanupTargetItem item)
    {
        // Only Downloads go to the recycle bin. Every other category is deleted directly, and
        // directories are removed recursively.
        if (item.Category == CleanupCategory.Downloads)
        {
            _recycleBin.SendToRecycleBin(item.Path, item.IsDirectory);
        }
        else if (item.IsDirectory)
        {
            _fileSystem.DeleteDirectory(item.Path, true);
        }
        else
        {
            _fileSystem.DeleteFile(item.Path);
        }
    }

    public DeepCleanerService(
        IFileSystemAccessor fileSystem,
        CleanupPathOverrides? pathOverrides = null,
        ICleanupFileInspector? inspector = null,
        IRecycleBinService? recycleBin = null,
        Func<DateTime>? utcNow = null)
    {
        // Only the file-system accessor is required. The inspector, recycle bin and clock fall
        // back to the default implementations or to DateTime.UtcNow.
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _pathOverrides = pathOverrides;
        _inspector = inspector ?? new CleanupFileInspector();
        _recycleBin = recycleBin ?? new RecycleBinService();
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Estimates recoverable bytes in the junk categories without deleting anything.
    /// </summary>
    public async Task<long> EstimateJunkBytesAsync(CancellationToken cancellationToken = default)
    {
        var report = await ScanAsync(
            new CleanupScanOptions { Categories = JunkCategories },
            cancellationToken).ConfigureAwait(false);
        // Items whose size could not be read were added with size 0, so the estimate can be lower
        // than the real total.
        return report.TotalBytes;
    }

    public Task<CleanupScanReport> ScanAsync(
        CleanupScanOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A null options value becomes a new CleanupScanOptions, whose defaults decide which
        // categories run.
        return Task.Run(() => ScanCore(options ?? new CleanupScanOptions(), cancellationToken), cancellationToken);
    }

    private CleanupScanReport ScanCore(CleanupScanOptions options, CancellationToken cancellationToken)
    {
        // Per-call overrides take precedence over the constructor's; one context holds all items
        // and errors for the whole pass.
        var context = new ScanContext(options.PathOverrides ?? _pathOverrides, cancellationToken);
        var requested = options.Categories;

        // The scans run in this fixed order, which sets the order of items in the report.
        RunIf(requested, CleanupCategory.UserTemporary, () =>
            ScanFolderContents(context, CleanupCategory.UserTemporary, "User Temporary Item"));
        RunIf(requested, CleanupCategory.SystemTemporary, () =>
            ScanFolderContents(context, CleanupCategory.SystemTemporary, "System Temporary Item"));
        RunIf(requested, CleanupCategory.WindowsUpdateCache, () =>
            ScanFolderContents(context, CleanupCategory.WindowsUpdateCache, "Windows Update Installer Cache"));
        RunIf(requested, CleanupCategory.CrashDumps, () => ScanCrashDumpsAndWer(context));
        RunIf(requested, CleanupCategory.ThumbnailCache, () =>
            ScanPatternFiles(context, CleanupCategory.ThumbnailCache, 0, "thumbcache_*.db", "Thumbnail Cache Database"));
        RunIf(requested, CleanupCategory.Downloads, () =>
            ScanOldDownloads(context, options.DownloadsOlderThanDays));
        RunIf(requested, CleanupCategory.WindowsLogs, () => ScanWindowsLogs(context));

        return context.BuildReport(_utcNow());
    }

    private static void RunIf(CleanupCategory requested, CleanupCategory category, Action scan)
    {
        // Bitwise test. For example, requested = UserTemporary | CrashDumps runs only those two
        // scans.
        if ((requested & category) != 0) scan();
    }

    private void ScanCrashDumpsAndWer(ScanContext context)
    {
        // The first CrashDumps root is taken whole, files and subfolders, as error reports. The
        // second root is searched only for *.dmp files, so this category needs at least two roots.
        var roots = CleanupRoots.GetRootsForCategory(CleanupCategory.CrashDumps, context.Overrides);
        ScanFolderContents(context, CleanupCategory.CrashDumps, "Windows Error Report", roots[0]);
        ScanPatternFiles(context, CleanupCategory.CrashDumps, 1, "*.dmp", "Crash Dump File");
    }

    private void ScanWindowsLogs(ScanContext context)
    {
        // The first WindowsLogs root serves both the top-level *.log scan and the CBS subfolder
        // below it.
        var logsRoot = CleanupRoots.GetRootsForCategory(CleanupCategory.WindowsLogs, context.Overrides)[0];
        ScanPatternFiles(context, CleanupCategory.WindowsLogs, 0, "*.log", "Windows System Log");

        var cbsFolder = Path.Combine(logsRoot, "CBS");
        // A missing CBS folder ends the scan quietly, with no error recorded.
        if (!_fileSystem.DirectoryExists(cbsFolder)) return;

        foreach (var candidate in ListFiles(context, cbsFolder, "*"))
        {
            var name = Path.GetFileName(candidate);
            // Case-insensitive match on name. "CbsPersist_1.txt" and "cbs.LOG" are taken,
            // "notes.txt" is not.
            if (name.StartsWith("CbsPersist_", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            {
                AddFileItem(context, candidate, CleanupCategory.WindowsLogs, "CBS Log Backup Archive", null);
            }
        }
    }

    private void ScanOldDownloads(ScanContext context, int olderThanDays)
    {
        // Zero or a negative value turns the Downloads scan off entirely.
        if (olderThanDays < 1) return;

        var downloadsFolder = CleanupRoots.GetRootsForCategory(CleanupCategory.Downloads, context.Overrides)[0];
        if (!_fileSystem.DirectoryExists(downloadsFolder)) return;

        // With olderThanDays = 30, anything written at or after thirty days before the clock's
        // "now" is kept out.
        var cutoff = _utcNow().AddDays(-olderThanDays);

        foreach (var file in ListFiles(context, downloadsFolder, "*"))
        {
            AddFileItem(context, file, CleanupCategory.Downloads,
                $"Downloaded File (> {olderThanDays} days old)", cutoff);
        }

        // Folders are only flagged when every file inside is older than the threshold, so a
        // single recent file keeps the containing folder out of the candidate list.
        foreach (var directory in ListDirectories(context, downloadsFolder))
        {
            // newestInside makes the age the newest write time found inside the folder, not the
            // folder's own timestamp.
            AddDirectoryItem(context, directory, CleanupCategory.Downloads,
                $"Downloaded Directory (> {olderThanDays} days old)", cutoff, newestInside: true);
        }
    }

    private void ScanPatternFiles(
        ScanContext context,
        CleanupCategory category,
        int rootIndex,
        string pattern,
        string description)
    {
        var folder = CleanupRoots.GetRootsForCategory(category, context.Overrides)[rootIndex];
        // A blank or missing root is skipped silently; nothing is added to the error list.
        if (string.IsNullOrWhiteSpace(folder) || !_fileSystem.DirectoryExists(folder)) return;

        foreach (var file in ListFiles(context, folder, pattern))
            AddFileItem(context, file, category, description, null);
    }

    private void ScanFolderContents(
        ScanContext context,
        CleanupCategory category,
        string description,
        string? folderOverride = null)
    {
        // folderOverride bypasses the category lookup, which is how crash-dump scanning points at
        // a specific root.
        var folder = folderOverride ?? CleanupRoots.GetRootsForCategory(category, context.Overrides)[0];
        if (string.IsNullOrWhiteSpace(folder) || !_fileSystem.DirectoryExists(folder)) return;

        foreach (var file in ListFiles(context, folder, "*"))
            AddFileItem(context, file, category, description, null);

        foreach (var directory in ListDirectories(context, folder))
            AddDirectoryItem(context, directory, category, description + " (Directory)", null, false);
    }

    private void AddFileItem(
        ScanContext context,
        string path,
        CleanupCategory category,
        string description,
        DateTime? olderThan)
    {
        context.Token.ThrowIfCancellationRequested();

        // If the timestamp cannot be read, TryRead has already logged the error and the file is
        // left out.
        if (!context.TryRead(() => _fileSystem.GetLastWriteTime(path), path, "fecha de modificación", out var lastModified))
            return;

        // A non-existent reading (DateTime.MinValue) must not slip past the age filter and be deleted.
        if (lastModified == DateTime.MinValue)
        {
            context.AddError($"{path}: fecha de modificación no disponible; el elemento se excluye.");
            return;
        }

        // The test is strict: a file is kept only if it is earlier than the threshold, so one
        // written exactly at the cutoff is skipped.
        if (olderThan is { } threshold && lastModified >= threshold) return;

        // A failed size read does not exclude the file. The size stays 0 and the item is still
        // listed.
        context.TryRead(() => _fileSystem.GetFileSize(path), path, "tamaño", out var size);

        context.Add(new CleanupTargetItem
        {
            Path = path,
            SizeBytes = size,
            Category = category,
            LastModified = lastModified,
            IsDirectory = false,
            Description = description
        });
    }

    private void AddDirectoryItem(
        ScanContext context,
        string path,
        CleanupCategory category,
        string description,
        DateTime? olderThan,
        bool newestInside)
    {
        context.Token.ThrowIfCancellationRequested();

        Func<DateTime> reader = newestInside
            ? () => _inspector.GetDirectoryNewestWriteTimeUtc(path)
            : () => _inspector.GetDirectoryLastWriteTimeUtc(path);

        // On failure the directory is left out, with the error already recorded by TryRead.
        if (!context.TryRead(reader, path, "fecha de modificación", out var lastModified))
            return;

        if (olderThan is { } threshold && lastModified >= threshold) return;

        context.TryRead(() => _fileSystem.GetDirectorySize(path), path, "tamaño", out var size);

        context.Add(new CleanupTargetItem
        {
            Path = path,
            SizeBytes = size,
            Category = category,
            LastModified = lastModified,
            IsDirectory = true,
            Description = description
        });
    }

    private IReadOnlyList<string> ListFiles(ScanContext context, string folder, string pattern)
    {
        // A listing failure gives an empty list plus a recorded error; a null listing is treated
        // as empty.
        return context.TryRead(() => _fileSystem.GetFiles(folder, pattern, false), folder, "listado de archivos", out var files)
            ? files ?? Array.Empty<string>()
            : Array.Empty<string>();
    }

    private IReadOnlyList<string> ListDirectories(ScanContext context, string folder)
    {
        return context.TryRead(() => _fileSystem.GetDirectories(folder, "*", false), folder, "listado de carpetas", out var dirs)
            ? dirs ?? Array.Empty<string>()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Thread-confined accumulator for one scan pass; isolates per-path tolerance
    /// and error reporting from the orchestration logic.
    /// </summary>
    private sealed class ScanContext
    {
        /// <summary>
        /// The lists are not synchronized. One scan pass uses them from a single worker thread in
        /// sequence.
        /// </summary>
        private readonly List<CleanupTargetItem> _items = new();
        private readonly List<string> _errors = new();

        public ScanContext(CleanupPathOverrides? overrides, CancellationToken token)
        {
            Overrides = overrides;
            Token = token;
        }

        public CleanupPathOverrides? Overrides { get; }
        public CancellationToken Token { get; }

        public void Add(CleanupTargetItem item) => _items.Add(item);

        public void AddError(string error) => _errors.Add(error);

        /// <summary>
        /// Catches everything except cancellation, so one unreadable path costs only an error line
        /// while cancellation still aborts the whole scan.
        /// </summary>
        public bool TryRead<T>(Func<T> read, string path, string what, out T value)
        {
            try
            {
                value = read();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _errors.Add($"{path}: no se pudo obtener {what}: {ex}");
                // The value is meaningless on failure. Callers that ignore the result, like the
                // size reads, get 0.
                value = default!;
                return false;
            }
        }

        /// <summary>
        /// Takes a snapshot of the collected items. Only categories that produced at least one item
        /// get a summary entry.
        /// </summary>
        public CleanupScanReport BuildReport(DateTime scannedAt) => new()
        {
            Items = _items.ToArray(),
            TotalBytes = _items.Sum(i => i.SizeBytes),
            ScannedAt = scannedAt,
            CategorySummaries = _items
                .GroupBy(i => i.Category)
                .Select(g => new CleanupCategorySummary(g.Key, g.Sum(x => x.SizeBytes), g.Count()))
                .ToList(),
            Errors = _errors.ToArray()
        };
    }
}
