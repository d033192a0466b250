using System.Text.RegularExpressions;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Regla de prioridad de GPU compartida por todo el programa: una GPU de virtualización (escritorio
/// remoto, pantalla virtual …) JAMÁS es la GPU a reportar cuando hay otra física disponible.
/// Excepción documentada: en un equipo sin GPU física detectable, la virtual se acepta como recurso
/// detectado, marcado "determinada por virtualización" — nunca eliminada.
/// Puro.
/// </summary>
public static class GpuPrioritizer
{
    public const string VirtualGpuPattern = "(?i)Virtual|Parsec|IddSample|TeamViewer|AnyDesk|RDP|Remote Desktop|V-Box|VMware|Basic Display|Miracast|Citrix|SpaceDesk";
    public const string NvidiaPattern = "(?i)NVIDIA|GeForce|RTX|GTX|Quadro|TITAN";
    public const string AmdPattern = "(?i)AMD|Radeon|RX";
    public const string IntelArcPattern = "(?i)Intel.*Arc";
    public const string IntegratedPattern = "(?i)Intel.*(Iris|UHD|HD Graphics)|AMD.*Graphics";

    private static readonly Regex VirtualRegex = new(VirtualGpuPattern, RegexOptions.Compiled);
    private static readonly Regex NvidiaRegex = new(NvidiaPattern, RegexOptions.Compiled);
    private static readonly Regex AmdRegex = new(AmdPattern, RegexOptions.Compiled);
    private static readonly Regex IntelArcRegex = new(IntelArcPattern, RegexOptions.Compiled);
    private static readonly Regex IntegratedRegex = new(IntegratedPattern, RegexOptions.Compiled);

    public static bool IsVirtual(string gpuName)
    {
        // A blank name is not treated as virtual, so it stays among the physical candidates.
        if (string.IsNullOrWhiteSpace(gpuName))
        {
            return false;
        }

        return VirtualRegex.IsMatch(gpuName);
    }

    // NVIDIA (1) → AMD Radeon/RX (2) → Intel Arc (3) → gráfica integrada (4) → otra (5).
    public static int GetPriorityScore(string gpuName)
    {
        // A blank name ranks last (5), like an unknown vendor.
        if (string.IsNullOrWhiteSpace(gpuName))
        {
            return 5;
        }

        // NVIDIA is checked first, so a name that matches several patterns scores 1.
        if (NvidiaRegex.IsMatch(gpuName))
        {
            return 1;
        }

        if (IntelArcRegex.IsMatch(gpuName))
        {
            return 3;
        }

        // Intel Arc is tested before this so an Arc card never falls to 4. Names with "RX" are
        // kept out of the integrated rank so they reach the AMD rank below.
        if (IntegratedRegex.IsMatch(gpuName) && !gpuName.Contains("RX", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        // The AMD pattern matches "RX" anywhere, so it runs after the integrated check; otherwise
        // an "AMD ... Graphics" name would score 2.
        if (AmdRegex.IsMatch(gpuName))
        {
            return 2;
        }

        return 5;
    }

    // Elige la GPU primaria de una lista. Si todas las detectadas son virtuales, se devuelve la
    // virtual sin más (el llamador la marca por virtualización). Si hay alguna física, las virtuales
    // quedan fuera y se elige por prioridad.
    public static T? SelectPrimaryGpu<T>(IEnumerable<T> gpus, Func<T, string> nameSelector)
    {
        if (gpus is null)
        {
            return default;
        }

        // The sequence is materialized once because it is enumerated more than once below.
        var all = gpus.ToList();
        if (all.Count == 0)
        {
            return default;
        }

        var physical = all.Where(g => !IsVirtual(nameSelector(g))).ToList();
        // Virtual adapters are used only when no physical one exists; an all-virtual list still
        // yields a result, never null.
        var pool = physical.Count > 0 ? physical : all;

        // OrderBy is stable, so on equal scores the first GPU in input order wins.
        return pool.OrderBy(g => GetPriorityScore(nameSelector(g))).FirstOrDefault();
    }

    public static string? SelectPrimaryGpu(IEnumerable<string> gpuNames)
    {
        return SelectPrimaryGpu(gpuNames, n => n);
    }
}
