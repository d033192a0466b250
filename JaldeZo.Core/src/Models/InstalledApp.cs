/*
 * Wraps an InstalledApplication as an InstalledApp by copying each of its properties onto the new
 * record.
 */
using System.Diagnostics.CodeAnalysis;

namespace JaldeZo.Core.Models;

/// <summary>
/// Compatibility shape over <see cref="InstalledApplication"/>; can copy all values from an existing instance.
/// </summary>
public record InstalledApp : InstalledApplication
{
    /// <summary>
    /// Declaring the copying constructor removes the implicit parameterless one, so this keeps
    /// object-initializer construction available.
    /// </summary>
    public InstalledApp()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers skip setting DisplayName and Source in an initializer; any
    /// property not assigned below keeps its default value.
    /// </summary>
    [SetsRequiredMembers]
    public InstalledApp(InstalledApplication app)
    {
        DisplayName = app.DisplayName;
        Publisher = app.Publisher;
        DisplayVersion = app.DisplayVersion;
        InstallLocation = app.InstallLocation;
        UninstallString = app.UninstallString;
        QuietUninstallString = app.QuietUninstallString;
        InstallDate = app.InstallDate;
        EstimatedSizeBytes = app.EstimatedSizeBytes;
        Source = app.Source;
        RegistryKeyPath = app.RegistryKeyPath;
        IsSystemComponent = app.IsSystemComponent;
        InstalledDrive = app.InstalledDrive;
        LastUsed = app.LastUsed;
        ExecutionCount = app.ExecutionCount;
    }
}
