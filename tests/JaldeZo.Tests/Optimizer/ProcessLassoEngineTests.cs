using System.Diagnostics;
using JaldeZo.Core.Models;
using JaldeZo.Services.Optimizer;

namespace JaldeZo.Tests.Optimizer;

public sealed class ProcessLassoEngineTests
{
    /// <summary>One game (PID 10, Normal priority), in the foreground unless cleared; records the priorities and affinity masks the engine sets.</summary>
    private sealed class ForegroundGame : IProcessSystemAccessor, ICpuTopologyProvider
    {
        public List<long> Affinities { get; } = [];
        public Dictionary<int, ProcessPriorityClass> Priorities { get; } = new() { [10] = ProcessPriorityClass.Normal };
        public int? Foreground { get; set; } = 10;
        public List<ProcessCpuSnapshot> Running { get; } = [];
        public int? GetForegroundProcessId() => Foreground;
        public string? GetProcessName(int processId) => "cs2";
        public ProcessPriorityClass? GetProcessPriority(int processId) => Priorities[processId];
        public bool SetProcessPriority(int processId, ProcessPriorityClass priority) { Priorities[processId] = priority; return true; }
        public long? GetProcessAffinity(int processId) => 0xFF;
        public bool SetProcessAffinity(int processId, long affinityMask) { Affinities.Add(affinityMask); return true; }
        public IReadOnlyList<ProcessCpuSnapshot> GetRunningProcessesSnapshot() => Running;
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

    [Fact]
    public async Task ThrottledGameThatGetsFocusIsBoostedAndEndsAtItsOriginalPriority()
    {
        var game = new ForegroundGame { Foreground = null, Running = { new ProcessCpuSnapshot(10, "cs2", 90) } };
        var engine = new ProcessLassoEngine(game, game, new ProcessLassoSettings(), (_, _) => { });
        await engine.ProcessMonitoringTickAsync();
        Assert.Equal(ProcessPriorityClass.BelowNormal, game.Priorities[10]);

        game.Foreground = 10;
        await engine.ProcessMonitoringTickAsync();
        Assert.Equal(ProcessPriorityClass.High, game.Priorities[10]);

        game.Foreground = null;
        await engine.ProcessMonitoringTickAsync();
        engine.StartMonitoring();
        engine.StopMonitoring();

        Assert.Equal(ProcessPriorityClass.Normal, game.Priorities[10]);
    }
}
