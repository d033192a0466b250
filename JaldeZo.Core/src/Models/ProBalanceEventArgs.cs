/*
 * Immutable record describing one process priority change, with its CPU percentage and the
 * previous and new priority classes.
 */
using System.Diagnostics;

namespace JaldeZo.Core.Models;

public record ProBalanceEventArgs(
    int ProcessId,
    string ProcessName,
    double CpuPercent,
    ProcessPriorityClass PreviousPriority,
    ProcessPriorityClass NewPriority,
    bool IsThrottled
);
