/*
 * Immutable settings for one deep uninstall run. Every property defaults to false or null, except
 * UninstallerTimeout, which defaults to ten minutes.
 */
using System;

namespace JaldeZo.Services.Uninstaller;

public sealed record DeepUninstallOptions
{
    public bool AllowWithoutRestorePoint { get; init; }
    public bool DryRun { get; init; }
    public string? QuarantineRoot { get; init; }
    public TimeSpan UninstallerTimeout { get; init; } = TimeSpan.FromMinutes(10);
    public IProgress<string>? Progress { get; init; }
}
