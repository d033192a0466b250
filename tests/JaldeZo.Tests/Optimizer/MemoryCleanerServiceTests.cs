using JaldeZo.Services.Optimizer;

namespace JaldeZo.Tests.Optimizer;

public sealed class MemoryCleanerServiceTests
{
    private const long Mb = 1024L * 1024L;

    /// <summary>Native layer whose readings change once the purge runs.</summary>
    private sealed class FakeNativeMemory(bool purgeWorks) : INativeMemoryOperations
    {
        private bool _purged;
        public long GetAvailablePhysicalMemoryBytes() => (_purged ? 3072 : 2048) * Mb;
        public long? GetStandbyMemoryBytes() => (_purged ? 100 : 800) * Mb;
        public NativeOperationResult PurgeStandbyList()
        {
            _purged = purgeWorks;
            return purgeWorks ? new NativeOperationResult(true) : new NativeOperationResult(false, "Sin privilegios");
        }
        public long EmptyWorkingSets() => 50 * Mb;
        public void TrimWorkingSet(nint processHandle) { }
    }

    [Fact]
    public async Task CleanReportsFreedStandbyAndTrimmedWorkingSets()
    {
        var result = await new MemoryCleanerService(new FakeNativeMemory(purgeWorks: true)).CleanMemoryAsync();

        Assert.True(result.StandbyListPurged);
        Assert.Equal(700 * Mb, result.StandbyFreedBytes);
        Assert.Equal(50 * Mb, result.WorkingSetCleanedBytes);
        Assert.Equal(2048, result.FreeMemoryMbBefore);
        Assert.Equal(3072, result.FreeMemoryMbAfter);
    }

    [Fact]
    public async Task FailedPurgeCarriesItsErrorAndStandbyStaysAsItWas()
    {
        var service = new MemoryCleanerService(new FakeNativeMemory(purgeWorks: false));

        var result = await service.CleanMemoryAsync(cleanWorkingSets: false);

        Assert.False(result.StandbyListPurged);
        Assert.Equal("Sin privilegios", result.StandbyPurgeError);
        Assert.Equal(0, result.StandbyFreedBytes);
        Assert.Equal(0, result.WorkingSetCleanedBytes);
        Assert.Equal(800, await service.GetStandbyMemoryMbAsync());
    }
}
