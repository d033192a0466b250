using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Configuration settings for high-performance process lasso and priority management.
    /// </summary>
    /// <param name="EnableForegroundBoost">Whether to boost the priority of the active foreground process.</param>
    /// <param name="BoostPriority">CPU priority class to assign to the active foreground process.</param>
    /// <param name="EnableProBalance">Whether to throttle background processes consuming high CPU.</param>
    /// <param name="ProBalanceCpuThresholdPercent">CPU consumption threshold percentage (1-100) to trigger background throttling.</param>
    /// <param name="ProBalanceThrottledPriority">CPU priority class to assign to background throttled processes.</param>
    /// <param name="ForegroundAffinity">CPU core assignment strategy for the active foreground process (e.g., Performance or All cores).</param>
    /// <param name="ExcludedProcesses">List of process names that should never be throttled.</param>
        public record ProcessLassoSettings
        {
            public bool EnableForegroundBoost { get; init; } = true;
            public ProcessPriorityClass BoostPriority { get; init; } = ProcessPriorityClass.High;
            public bool EnableProBalance { get; init; } = true;
            /// <summary>
            /// Compared against normalized CPU percentages on a 0 to 100 scale; with the default of
            /// 15.0, a background process using 20 percent would qualify for throttling.
            /// </summary>
            public double ProBalanceCpuThresholdPercent { get; init; } = 15.0;
            public ProcessPriorityClass ProBalanceThrottledPriority { get; init; } = ProcessPriorityClass.BelowNormal;
            public CpuCoreAffinityType ForegroundAffinity { get; init; } = CpuCoreAffinityType.Performance;
            /// <summary>
            /// Names mix bare entries like "system" with ".exe" entries, so any match against this
            /// list has to tolerate both forms exactly as listed.
            /// </summary>
            public IReadOnlyList<string> ExcludedProcesses { get; init; } = new[]
            {
                "system", "idle", "registry", "smss.exe", "csrss.exe", "wininit.exe", 
                "services.exe", "lsass.exe", "dwm.exe", "explorer.exe", "audiodg.exe",
                "shellexperiencehost.exe", "searchhost.exe", "startmenuexperiencehost.exe",
                "taskmgr.exe"
            };
            public TimeSpan PollingInterval { get; init; } = TimeSpan.FromMilliseconds(1000);
            /// <summary>
            /// Intended as the slower interval used when adaptive polling is on and the system is
            /// idle; 1500 ms versus the regular 1000 ms.
            /// </summary>
            public TimeSpan IdlePollingInterval { get; init; } = TimeSpan.FromMilliseconds(1500);
            public bool UseAdaptivePolling { get; init; } = true;
            /// <summary>
            /// Empty by default, so no process is treated as a game unless names are configured.
            /// </summary>
            public IReadOnlyList<string> GameProcessNames { get; init; } = Array.Empty<string>();
        }
}
