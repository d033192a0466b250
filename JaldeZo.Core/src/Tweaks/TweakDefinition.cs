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
    IntelCpu = 1 << 7,
    AmdCpu = 1 << 8,
    IntegratedIntelGpu = 1 << 9,
    IntegratedAmdGpu = 1 << 10,
    IntegratedOtherGpu = 1 << 11,
    DesktopNvidiaGpu = 1 << 12,
    DesktopAmdGpu = 1 << 13,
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
    Explorer = WindowsExplorer,
    InputDevices = Peripherals,
    Keyboard = Peripherals,
    Security = SecurityHardening,
    Memory = CpuMemory,
    Desktop = WindowsExplorer,
    DesktopExperience = Desktop,
    Performance = 10,
    Interface,
    System,
    Updates,
    RiskyServices = Background,
    Services = Background,
    Shell = WindowsExplorer,
    Windows11 = WindowsExplorer,
}

public enum TweakRisk
{
    /// <summary>
    /// Declared in rising risk order, so comparing values ranks risk.
    /// </summary>
    Safe,
    Caution,
    Risky,
    Probado = Safe,
    Low = Caution,
    Moderate = Caution,
    High = Risky,
    AdvancedWithRollback = Caution,
    Expert = Risky,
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
    Immediate,
    RequiresReboot,
    RequiresLogoff,
    AfterSignOut = RequiresLogoff,
    RevertedInstantlyByApp,
    Both,
    PerformanceGain,
    Convenience,
    Security,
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
    Dword = DWord,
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
    TweakDefinition? Find(string id);
    IReadOnlyList<TweakDefinition> ByCategory(TweakCategory category);
}

/// <summary>
/// One catalogue entry: what the tweak is, how risky it is and the operations it applies.
/// </summary>
public sealed record TweakDefinition
{
    public string Id { get; init; } = string.Empty;

    public TweakCategory Category { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public TweakRisk Risk { get; init; }

    public TweakEffect Effect { get; init; }

    /// <summary>
    /// Texts the validator demands for risky tweaks; null where the risk needs none.
    /// </summary>
    public string? WhatCanBreak { get; init; }

    public string? ForWhom { get; init; }

    public string? HowToUndo { get; init; }

    public TweakRequirements Requirements { get; init; } = new();

    public IReadOnlyList<TweakOperation> Operations { get; init; } = [];

    public IReadOnlyList<string> Sources { get; init; } = [];

    public IReadOnlyList<string> SearchTerms { get; init; } = [];

    /// <summary>
    /// Ids of tweaks that must not be applied together with this one.
    /// </summary>
    public IReadOnlyList<string> Conflicts { get; init; } = [];

    /// <summary>
    /// True when the change cannot be rolled back by the application.
    /// </summary>
    public bool IsIrreversible { get; init; }
}
