/*
 * Pairs the required uninstall result with an optional purge plan and a dry-run flag.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

public sealed record DeepUninstallReport
{
    public required UninstallResult Result { get; init; }
    public PurgePlan? Plan { get; init; }
    public bool DryRun { get; init; }
}
