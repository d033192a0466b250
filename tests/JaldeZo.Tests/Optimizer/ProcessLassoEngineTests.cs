using System.Diagnostics;
using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Tests.Optimizer;

public sealed class ProcessLassoEngineTests
{
    /// <summary>One game in the foreground; records the affinity masks the engine sets.</summary>
    private sealed class ForegroundGame : IProcessSystemAccessor, ICpuTopologyProvider
    {
        public List<long> Affinities { get; } = [];
        public int? GetForegroundProcessId() => 10;
        public string? GetProcessName(int processId) => "cs2";
        public ProcessPriorityClass? GetProcessPriority(int processId) => ProcessPriorityClass.Normal;
        public bool SetProcessPriority(int processId, ProcessPriorityClass priority) => true;
        public long? GetProcessAffinity(int processId) => 0xFF;
        public bool SetProcessAffinity(int processId, long affinityMask) { Affinities.Add(affinityMask); return true; }
        public IReadOnlyList<ProcessCpuSnapshot> GetRunningProcessesSnapshot() => [];
        public CpuTopologyInfo GetCpuTopology() => new() { PerformanceCoreMask = 0x0F, EfficiencyCoreMask = 0xF0, AllCoresMask = 0xFF };
    }

    [Theory]
    [InlineData(CpuCoreAffinityType.PCoresOnly, new long[] { 0x0F })]
    [InlineData(CpuCoreAffinityType.AllCores, new long[0])]
    public async Task ForegroundGameIsPinnedToPerformanceCoresOnlyWhenHybridAffinityIsOn(CpuCoreAffinityType affinity, long[] expected)
    {
        var game = new ForegroundGame();
        var settings = new ProcessLassoSettings { ForegroundAffinity = affinity, GameProcessNames = ["cs2"], EnableProBalance = false };
        using var engine = new ProcessLassoEngine(game, game, settings, (_, _) => { });

        await engine.ProcessMonitoringTickAsync();

        Assert.Equal(expected, game.Affinities);
    }
}
