namespace JaldeZo.Core.Tweaks;

/// <summary>Free/Pro feature tier.</summary>
public enum TweakTier
{
    Free,
    Pro,
}

/// <summary>How specific the tweak is to certain hardware.</summary>
[Flags]
public enum HardwareConditions
{
    /// <summary>
    /// Values are bit flags so conditions combine with bitwise OR; None is zero, so it matches no
    /// single flag test.
    /// </summary>
    None      = 0,
    Laptop    = 1 << 0,
    Desktop   = 1 << 1,
    NvidiaGpu = 1 << 2,
    AmdGpu    = 1 << 3,
    IntelGpu  = 1 << 4,
    Ssd       = 1 << 5,
    Hdd       = 1 << 6,
}

public enum TweakCategory
{
    Privacy,
    Background,
    Gaming,
    CpuMemory,
    Power,
    Network,
    Peripherals,
    Storage,
    WindowsExplorer,
    SecurityHardening,
}

public enum TweakRisk
{
    /// <summary>
    /// Declared in rising risk order, so comparing values ranks risk.
    /// </summary>
    Safe,
    Caution,
    Risky,
}

/// <summary>Measured = has real before/after numbers; Documented = cites a known effect; Preference = personal taste, no measurement.</summary>
public enum TweakEffect
{
    /// <summary>
    /// Strongest evidence comes first and Preference last.
    /// </summary>
    Measured,
    Documented,
    Preference,
}

public enum RegistryHive
{
    LocalMachine,
    CurrentUser,
}

public enum RegistryValueKindEx
{
    DWord,
    QWord,
    String,
    ExpandString,
    MultiString,
    Binary,
}

public enum ServiceStartKind
{
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled,
}

public interface ITweakCatalog
{
    IReadOnlyList<TweakDefinition> All { get; }
    TweakDefinition Find(string id);
    IReadOnlyList<TweakDefinition> ByCategory(TweakCategory category);
}
