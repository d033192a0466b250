using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Pure decision for whether a tweak can be offered on a given machine. No I/O
/// of its own: the caller passes in what it already detected, so this stays
/// deterministic and testable.
/// </summary>
internal static class TweakRequirementChecker
{
    /// <summary>First Windows 11 build. Everything earlier reports as 10.</summary>
    private const int FirstWindows11Build = 22000;

    /// <returns>The human reason the tweak can't be offered, or null when it can.</returns>
    public static string? Check(
        TweakDefinition tweak,
        ISystemProfile profile,
        Func<TweakOperation, bool> isSupported)
    {
        // Unsupported operations are checked first, so a tweak the engine cannot run never reaches
        // the safety or profile checks.
        if (tweak.Operations.Any(o => !isSupported(o)))
        {
            return "operación aún no soportada";
        }

        // Backstop: a catalog that somehow targets one of these is refused at
        // the point of use rather than trusted.
        if (TweakCatalogValidator.ForbiddenTargets.Any(f => tweak.Operations.Any(f.Matches)))
        {
            return "toca un destino protegido que la aplicación nunca modifica";
        }

        if (tweak.Operations.OfType<ServiceStartTypeOperation>().Any(s => TweakOperationAdapter.IsProtectedService(s.ServiceName)))
        {
            return "toca un servicio crítico de Windows";
        }

        var req = tweak.Requirements;
        // Permission and edition are checked before build and hardware, and only the first failing
        // reason is returned.
        if (req.RequiresAdmin && !profile.IsAdministrator)
        {
            return "se necesitan permisos de administrador";
        }

        if (req.RequiresProEdition && !profile.IsProEdition)
        {
            return "requiere Windows Pro, Enterprise o Education (directivas de grupo)";
        }

        return BuildReason(req, profile.WindowsBuild)
            ?? HardwareReason(req.HardwareConditions, profile.DetectedHardware);
    }

    private static string? BuildReason(TweakRequirements req, int build)
    {
        var windows11 = build >= FirstWindows11Build;

        // On Windows 11 the Windows 10 minimum applies when no Windows 11 minimum is set. For
        // example, a MinWindows10Build of 19041 is met by any build from 22000 up.
        if (windows11 && build < (req.MinWindows11Build ?? req.MinWindows10Build ?? 0))
        {
            return "requiere una compilación de Windows más reciente";
        }

        if (!windows11)
        {
            // A tweak that names only a Windows 11 minimum is treated as Windows 11 only.
            if (req.MinWindows10Build is null && req.MinWindows11Build is not null)
            {
                return "solo existe en Windows 11";
            }

            if (build < (req.MinWindows10Build ?? 0))
            {
                return "requiere una compilación de Windows más reciente";
            }
        }

        return null;
    }

    /// <summary>
    /// Groups of hardware flags. Within each group a requirement is met when
    /// the machine was detected with at least one of the required flags,
    /// because the profile can only tell us what it positively detected.
    /// </summary>
    private static readonly HardwareConditions[] Families =
    {
        HardwareConditions.IntelCpu | HardwareConditions.AmdCpu,
        HardwareConditions.IntegratedIntelGpu | HardwareConditions.IntegratedAmdGpu | HardwareConditions.IntegratedOtherGpu,
        HardwareConditions.DesktopNvidiaGpu | HardwareConditions.DesktopAmdGpu,
    };

    private static string? HardwareReason(HardwareConditions required, HardwareConditions? detected)
    {
        // No hardware condition means any machine qualifies, even when detection failed.
        if (required == HardwareConditions.None)
        {
            return null;
        }

        // Hardware that could not be detected blocks only tweaks that have hardware conditions.
        if (detected is null)
        {
            return "no se pudo determinar tu hardware";
        }

        foreach (var family in Families)
        {
            var need = required & family;
            // For example, requiring IntelCpu and DesktopNvidiaGpu on a machine detected as AmdCpu
            // and DesktopNvidiaGpu fails in the CPU group, because every group with a requirement
            // must be met.
            if (need != HardwareConditions.None && (detected.Value & need) == HardwareConditions.None)
            {
                return "tu hardware no cumple lo que este ajuste necesita";
            }
        }

        return null;
    }
}
