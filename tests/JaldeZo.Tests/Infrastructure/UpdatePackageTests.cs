/*
 * Tests the update install steps. SafeZipExtractor must refuse entry names that leave the target
 * folder, enforce one size budget across all entries and abort on duplicate names. PackageSwapper
 * replaces files only after a hash check and keeps ".old" backups that Rollback puts back.
 * Archives are built in memory, and files live in a unique temporary root that Dispose deletes.
 */
using System.IO.Compression;
using JaldeZo.Infrastructure.Update;

namespace JaldeZo.Tests.Infrastructure;

public sealed class UpdatePackageTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jaldezo-upd-" + Guid.NewGuid().ToString("N"));

    public UpdatePackageTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each entry holds the given number of zero bytes. leaveOpen keeps the stream usable after the
    /// archive is disposed and writes its directory, and rewinding lets the extractor read it from
    /// the start.
    /// </summary>
    private static MemoryStream Zip(params (string Name, int Size)[] entries)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, size) in entries)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(new byte[size]);
            }
        }

        stream.Position = 0;
        return stream;
    }

    [Theory]
    [InlineData("../fuera.dll")]
    [InlineData("app.exe:oculto")]
    public async Task EntriesEscapingTheFolderAreRefused(string name)
    {
        string target = Path.Combine(_root, "extract");

        // The budget is 1024 and the entry is 4 bytes, so only the name can cause the refusal.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => SafeZipExtractor.ExtractAsync(Zip((name, 4)), target, 1024));
        Assert.False(File.Exists(Path.Combine(_root, "fuera.dll")));
    }

    [Fact]
    public async Task SizeBudgetIsSharedAcrossEntriesAndDuplicatesAbort()
    {
        string target = Path.Combine(_root, "extract");
        // Each 600-byte entry fits alone, but 600 + 600 = 1200 exceeds 1000, so the budget covers
        // the total.
        await Assert.ThrowsAsync<UpdateSecurityException>(() =>
            SafeZipExtractor.ExtractAsync(Zip(("a.dll", 600), ("b.dll", 600)), target, 1000));

        // A second entry with the same name makes extraction throw IOException.
        await Assert.ThrowsAsync<IOException>(() =>
            SafeZipExtractor.ExtractAsync(Zip(("c.dll", 1), ("c.dll", 1)), Path.Combine(_root, "dup"), 1000));

        var files = await SafeZipExtractor.ExtractAsync(Zip(("bin/d.dll", 3)), Path.Combine(_root, "ok"), 1000);
        // The reported hash must equal one computed from the extracted file, here for an entry
        // inside a subfolder.
        Assert.Equal(await UpdateHashVerifier.ComputeSha256Async(files[0].Path), Assert.Single(files).Sha256);
    }

    private async Task<(string Source, string Target)> StageAsync(string newContent)
    {
        string source = Path.Combine(_root, "new.dll");
        string target = Path.Combine(_root, "app.dll");
        await File.WriteAllTextAsync(source, newContent);
        await File.WriteAllTextAsync(target, "vieja");
        return (source, target);
    }

    [Fact]
    public async Task SwapKeepsOldVersionAsBackupAndRollbackRestoresIt()
    {
        var (source, target) = await StageAsync("nueva");
        string hash = await UpdateHashVerifier.ComputeSha256Async(source);

        // The hash is computed from the source itself, so the swap's check passes.
        var swap = await PackageSwapper.SwapAsync([new PackageFile(source, target, hash)]);

        Assert.True(swap.Success, swap.Error);
        Assert.Equal("nueva", await File.ReadAllTextAsync(target));
        // The old content is kept at the target path plus ".old".
        Assert.Equal([target + ".old"], swap.Backups);
        // A later file whose backup cannot be put back does not keep the earlier ones from being restored.
        var lost = new SwappedFile(Path.Combine(_root, "lost.dll"), Path.Combine(_root, "lost.dll.old"));
        // The swap's own records come first and the missing-backup entry is appended last; false
        // reports that at least one restore failed.
        Assert.False(PackageSwapper.Rollback([.. swap.Swapped, lost]));
        Assert.Equal("vieja", await File.ReadAllTextAsync(target));
    }

    [Fact]
    public async Task SourceNotMatchingTheVerifiedHashCancelsBeforeTouchingTargets()
    {
        var (source, target) = await StageAsync("manipulada");

        // Sixty-four zeros do not match the source's hash. The swap fails with nothing swapped and
        // the target unchanged.
        var swap = await PackageSwapper.SwapAsync([new PackageFile(source, target, new string('0', 64))]);

        Assert.False(swap.Success);
        Assert.Empty(swap.Swapped);
        Assert.Equal("vieja", await File.ReadAllTextAsync(target));
    }
}
