/*
 * Carries a process's id, name, previous and new priority class, and a boost flag.
 */
using System.Diagnostics;

namespace JaldeZo.Core.Models;

public record ForegroundBoostEventArgs(
    int ProcessId,
    string ProcessName,
    ProcessPriorityClass PreviousPriority,
    ProcessPriorityClass NewPriority,
    bool IsBoosted);
