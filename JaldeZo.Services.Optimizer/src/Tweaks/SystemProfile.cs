using System.Runtime.Versioning;
using System.Security.Principal;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Perfil del equipo para el evaluador de aplicabilidad: build y edición leídos del registro
/// (cuenta estándar, sin elevación), elevación comprobada contra el token real. Las condiciones
/// de hardware no se detectan todavía.
/// </summary>
public sealed class SystemProfile : ISystemProfile
{
    private const string CurrentVersionKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private readonly IRegistryAccessor _registry;

    public SystemProfile(IRegistryAccessor registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    /// <inheritdoc />
    public int WindowsBuild =>
        int.TryParse(_registry.GetValue(CurrentVersionKey, "CurrentBuildNumber")?.ToString(), out var build) ? build : 0;

    /// <inheritdoc />
    public bool IsProEdition
    {
        get
        {
            var edition = _registry.GetValue(CurrentVersionKey, "EditionID")?.ToString() ?? string.Empty;
            // An empty edition is not treated as Pro; any edition whose ID begins with "Core"
            // counts as a home edition.
            return edition.Length > 0 && !edition.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <inheritdoc />
    public bool IsAdministrator => OperatingSystem.IsWindows() && IsElevated();

    /// <inheritdoc />
    public HardwareConditions? DetectedHardware => null;

    [SupportedOSPlatform("windows")]
    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Checks whether the current token is in the Administrators role, not merely whether the
        // account belongs to that group.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
