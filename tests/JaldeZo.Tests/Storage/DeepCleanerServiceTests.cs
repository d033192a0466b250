/*
 * Tests DeepCleanerService on an in-memory file system with fixed temp and downloads roots and a
 * fixed clock. Two local fakes complete the setup: Links marks chosen paths as junctions, and
 * RecordingBin records recycle requests. ScanAsync lists items per category, CleanAsync acts on
 * items and rejects those outside the roots, and CleanAllAsync runs unattended.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Storage;
using JaldeZo.Tests.Fakes;

namespace JaldeZo.Tests.Storage;

/// <summary>
/// The cleaner's roots must be "X:\" or "X:/" paths; "C:/…" is accepted on every OS and only ever
/// reaches the in-memory disk.
/// </summary>
public sealed class DeepCleanerServiceTests
{
    /// <summary>
    /// Fixed UTC clock against which file ages are measured.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly CleanupPathOverrides Roots = new() { UserTempPath = "C:/jz/temp", DownloadsPath = "C:/jz/dl" };

    [Fact]
    public async Task Clean_RecyclesOnlyOldDownloads_AndNeverTouchesPathsOutsideTheRoots()
    {
        var fs = new FakeFileSystem();
        // A one-hour temp file, a 40-day and a 2-day download, and a file outside both roots; only
        // the 40-day download is old enough to be listed.
        fs.AddFile("C:/jz/temp/a.tmp", 100, Now.AddHours(-1));
        fs.AddFile("C:/jz/dl/old.zip", 200, Now.AddDays(-40));
        fs.AddFile("C:/jz/dl/new.zip", 300, Now.AddDays(-2));
        fs.AddFile("C:/jz/docs/keep.txt", 1, Now.AddDays(-400));
        var bin = new RecordingBin();
        var cleaner = new DeepCleanerService(fs, Roots, new Links(), bin, () => Now);

        var report = await cleaner.ScanAsync(new CleanupScanOptions { Categories = CleanupCategory.UserTemp | CleanupCategory.OldDownloads });
        var outside = new CleanupTargetItem { Path = "C:/jz/docs/keep.txt", SizeBytes = 1, Category = CleanupCategory.UserTemp };
        // The outside item is appended by hand, so CleanAsync must reject it even though the scan
        // never produced it.
        var result = await cleaner.CleanAsync([.. report.Items, outside]);

        // The old download goes to the recycle bin, while the temp file is deleted outright.
        Assert.Equal(["C:/jz/dl/old.zip"], bin.Recycled);
        Assert.False(fs.FileExists("C:/jz/temp/a.tmp"));
        Assert.True(fs.FileExists("C:/jz/dl/new.zip"));
        Assert.True(fs.FileExists("C:/jz/docs/keep.txt"));
        Assert.Equal("C:/jz/docs/keep.txt", Assert.Single(result.Failures).Path);
        // 300 = 100 from the temp file + 200 from the recycled download; the 2-day download was
        // never listed.
        Assert.Equal(300, result.BytesCleaned);
    }

    [Fact]
    public async Task UnattendedCleanAll_LeavesDownloadsAndPathsThroughJunctions()
    {
        var fs = new FakeFileSystem();
        fs.AddFile("C:/jz/temp/a.tmp", 100, Now.AddHours(-1));
        fs.AddFile("C:/jz/temp/link", 50, Now.AddHours(-1));
        fs.AddFile("C:/jz/dl/old.zip", 200, Now.AddDays(-40));
        var bin = new RecordingBin();
        var cleaner = new DeepCleanerService(fs, Roots, new Links("/link"), bin, () => Now);

        // The estimate counts both temp files, 100 + 50 = 150, including the junction and
        // excluding downloads.
        Assert.Equal(150, await cleaner.EstimateJunkBytesAsync());
        var result = await cleaner.CleanAllAsync();

        Assert.False(fs.FileExists("C:/jz/temp/a.tmp"));
        Assert.True(fs.FileExists("C:/jz/temp/link"));
        Assert.True(fs.FileExists("C:/jz/dl/old.zip"));
        Assert.Empty(bin.Recycled);
        // The junction is left in place and reported as the only failure, and no download is
        // recycled.
        Assert.Contains("junction", Assert.Single(result.Failures).Reason);
    }

    [Fact]
    public async Task Scan_LeavesOutFilesWhoseAgeIsUnavailable()
    {
        var fs = new FakeFileSystem();
        // DateTime.MinValue marks an unavailable timestamp, so the file is omitted and one error
        // is reported instead.
        fs.AddFile("C:/jz/temp/a.tmp", 100, DateTime.MinValue);
        var cleaner = new DeepCleanerService(fs, Roots, new Links(), new RecordingBin(), () => Now);

        var report = await cleaner.ScanAsync(new CleanupScanOptions { Categories = CleanupCategory.UserTemp });

        Assert.Empty(report.Items);
        Assert.Single(report.Errors);
    }

    /// <summary>Reports every path that ends with one of the given suffixes as a junction.</summary>
    private sealed class Links(params string[] suffixes) : ICleanupFileInspector
    {
        /// <summary>
        /// Matching by suffix lets "/link" hit only C:/jz/temp/link.
        /// </summary>
        public bool IsReparsePoint(string path) => suffixes.Any(path.EndsWith);

        /// <summary>
        /// Throwing makes a test fail if the cleaner asks for directory times in these file-only
        /// categories.
        /// </summary>
        public DateTime GetDirectoryLastWriteTimeUtc(string path) => throw new NotSupportedException();

        public DateTime GetDirectoryNewestWriteTimeUtc(string path) => throw new NotSupportedException();
    }

    private sealed class RecordingBin : IRecycleBinService
    {
        public List<string> Recycled { get; } = new();

        /// <summary>
        /// Records the path without touching the file system.
        /// </summary>
        public void SendToRecycleBin(string path, bool isDirectory) => Recycled.Add(path);
    }
}
