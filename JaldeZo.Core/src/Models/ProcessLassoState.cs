using System;
using System.Collections.Generic;

namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Represents the runtime status of the process lasso engine.
    /// </summary>
    /// <param name="IsRunning">Whether the engine background evaluation loop is running.</param>
    /// <param name="CurrentForegroundProcessId">PID of the current active foreground window.</param>
    /// <param name="CurrentForegroundProcessName">Short name of the current active foreground process.</param>
    /// <param name="ThrottledProcessIds">List of currently throttled process PIDs.</param>
        public record ProcessLassoState
        {
            public bool IsRunning { get; init; } = false;
            /// <summary>
            /// Null means no foreground process is currently known, not PID zero.
            /// </summary>
            public int? CurrentForegroundProcessId { get; init; } = null;
            public string? CurrentForegroundProcessName { get; init; } = null;
            /// <summary>
            /// Defaults to an empty array so readers can enumerate it without a null check.
            /// </summary>
            public IReadOnlyList<int> ThrottledProcessIds { get; init; } = Array.Empty<int>();
            public CpuTopologyInfo CpuTopology { get; init; } = new CpuTopologyInfo();
        }
}
