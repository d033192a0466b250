/*
 * Builds a throwaway folder tree to check which Chromium cache folders are resolved for each
 * profile. It also checks that measuring a cache folder counts only what is really inside it.
 */
using JaldeZo.Ui.Services;

namespace JaldeZo.Tests.UiTabs;

public sealed class CleanerRulesTests
{
    [Fact]
    public void BrowserCacheCoversEveryProfileAndMeasuringNeverFollowsALink()
    {
        // Each run gets a unique temp folder, and the finally block removes it.
        string root = Directory.CreateTempSubdirectory("jz-cleaner-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Profile 2"));
            Directory.CreateDirectory(Path.Combine(root, "Crashpad"));
            IReadOnlyList<string> paths = SystemCleanerService.ResolveChromiumCachePaths(root);
            // Six paths cover Default, which is included even though its folder was never created,
            // and Profile 2. Crashpad is not treated as a profile.
            Assert.Equal(6, paths.Count);
            Assert.Contains(Path.Combine(root, "Default", "Cache"), paths);
            Assert.Contains(Path.Combine(root, "Profile 2", "GPUCache"), paths);
            Assert.DoesNotContain(paths, p => p.Contains("Crashpad"));

            string cache = Directory.CreateDirectory(Path.Combine(root, "Default", "Cache")).FullName;
            File.WriteAllBytes(Path.Combine(cache, "a.bin"), new byte[100]);
            string documents = Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName;
            File.WriteAllBytes(Path.Combine(documents, "big.bin"), new byte[5000]);
            // The link inside the cache points at a folder holding 5000 bytes.
            Directory.CreateSymbolicLink(Path.Combine(cache, "link"), documents);
            // Only a.bin's 100 bytes in one file are counted: the linked folder's contents are not
            // reached.
            Assert.Equal((100L, 1), SystemCleanerService.SafeMeasureDirectorySinglePass(new DirectoryInfo(cache)));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
