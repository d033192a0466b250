/*
 * Declares the shared enumerations the core models use for process threat, thermal state, storage,
 * repair outcome, services, paid features, profiles, restore points, rollback, sensors, startup
 * entries and uninstall phases. Many members are aliases, which share the underlying value of
 * their target, so they compare equal and convert to the same integer. Members without an
 * initializer take the previous member's value plus one. When a value has several names, .NET's
 * ToString returns one of them and does not guarantee which.
 */
namespace JaldeZo.Core.Models;

public enum ProcessThreatLevel
{
    Safe,
    Low,
    Medium,
    High,
    Malicious,
    /// <summary>Unwanted but not malicious software; the security audit never assigns it.</summary>
    Bloatware,
    /// <summary>
    /// Legitimate is 0, Unknown 1 and Suspicious 3, and Dangerous and Critical are both 4, so
    /// Critical here is Malicious and not a separate level.
    /// </summary>
    Legitimate = Safe,
    Unknown = Low,
    Suspicious = High,
    Dangerous = Malicious,
    Critical = Malicious,
}

public enum ThermalStatus
{
    Cool,
    Normal,
    Warm,
    Hot,
    Critical,
    ThrottlingDetected
}

public enum StorageType
{
    Hdd,
    SsdSata,
    SsdNvme,
    Unknown,
    /// <summary>
    /// Ssd and Nvme are the values 1 and 2 of SsdSata and SsdNvme, so an Ssd value cannot be told
    /// apart from SsdSata.
    /// </summary>
    Ssd = SsdSata,
    Nvme = SsdNvme,
}

public enum SmartAttributeStatus
{
    Ok,
    Warning,
    Critical,
    Failed
}

public enum RepairStatus
{
    /// <summary>
    /// Success and NoProblemFound both mean nothing is left to repair; RequiresReboot, Cancelled and
    /// RequiresAdmin mean the repair did not finish.
    /// </summary>
    Success,
    PartialSuccess,
    CompletedWithWarnings = PartialSuccess,
    Failed,
    NoProblemFound,
    NoProblems = NoProblemFound,
    RequiresReboot,
    RestartRequired = RequiresReboot,
    Cancelled,
    /// <summary>
    /// RequiresAdmin is 6 by position, so the explicit 7 and 8 below follow on without colliding
    /// with any member.
    /// </summary>
    RequiresAdmin,
    /// <summary>Problems were found and left in place (read-only scan, repairable store).</summary>
    NeedsAttention = 7,
    /// <summary>Corrupt files remain that could not be repaired (SFC).</summary>
    CorruptoNoRecuperable = 8,
    /// <summary>
    /// SinProblemas and NoIssuesFound equal NoProblemFound (3), and Scheduled equals RequiresReboot
    /// (4).
    /// </summary>
    SinProblemas = NoProblemFound,
    NoIssuesFound = NoProblemFound,
    Scheduled = RequiresReboot
}

public enum ServiceCategory
{
    SystemCore,
    Networking,
    Security,
    Printing,
    Multimedia,
    Telemetry,
    ThirdParty,
    Gaming,
    CloudSync,
    Update,
    Bluetooth,
    Biometric,
    RemoteAccess,
    Unknown
}

public enum ServiceRiskLevel
{
    Safe,
    Low,
    Medium,
    High,
    Critical,
    Suspicious
}

public enum ServiceActionType
{
    Disable,
    SetManual,
    Enable,
    Stop,
    Restart,
    NoChange
}

public enum ProFeature
{
    ProcessLassoEngine,
    GamerAggressiveDebloat,
    LowLatencyNetworkTweaks,
    DriverStoreEradication,
    DeepRegistryUninstaller,
    SecuritySentinelHeuristic,
    Pro,
    CpuAffinityEngine = ProcessLassoEngine,
    DeepUninstaller = DeepRegistryUninstaller,
}

public enum ProfileType
{
    Gaming,
    Productivity,
    LowResources,
    PreFormatDiagnostic,
    MaxPrivacy,
    Custom
}

public enum RestorePointType
{
    ApplicationInstall,
    ApplicationUninstall,
    ModifySettings,
    SystemCheckpoint,
    Manual,
    /// <summary>
    /// DriverInstall = 3 has the same value as SystemCheckpoint, so the two compare equal.
    /// </summary>
    DriverInstall = 3,
    ManualCheckpoint = Manual,
    Uninstall = ApplicationUninstall,
    BeforeOptimization = ModifySettings,
    Restore = ModifySettings,
}

public enum RollbackKind
{
    Registry,
    File,
    Service,
    PowerCfg,
    NetAdapterProperty,
    ScheduledTask,
    RegistryValue = Registry,
    ServiceStartType = Service,
    PowerSetting = PowerCfg,
    PowerPlan = PowerCfg,
    AdapterProperty = NetAdapterProperty,
    NetworkAdapterSetting = NetAdapterProperty,
    NetworkAdapter = NetAdapterProperty,
    ScheduledTaskState = ScheduledTask,
    /// <summary>
    /// Follows ScheduledTaskState, an alias of ScheduledTask (5), so it gets 6 and is a distinct
    /// kind.
    /// </summary>
    PolicyOverride,
}

public enum SensorType
{
    Temperature,
    Voltage,
    FanSpeed,
    ClockFrequency,
    Load,
    Power,
    Throughput,
    Data
}

public enum StartupImpact
{
    None,
    Low,
    Medium,
    High
}

public enum StartupLocation
{
    RegistryRunUser,
    RegistryRunSystem,
    StartupFolderUser,
    StartupFolderSystem,
    TaskScheduler
}

public enum StartupScope
{
    User,
    System
}

public enum UninstallPhase
{
    OfficialUninstaller,
    RegistryScan,
    FileSystemScan,
    AppDataCleanup,
    ProgramDataCleanup,
    ScheduledTaskRemoval,
    ServiceRemoval,
    FirewallRuleCleanup,
    CertificateCleanup,
    /// <summary>
    /// CertificateCleanup is 8 by position, so the explicit 9 to 11 add new phases rather than
    /// aliases.
    /// </summary>
    RemovingRegistry = 9,
    RemovingDirectories = 10,
    RemovingFiles = 11,
    OfficialUninstall = OfficialUninstaller,
    RemovingScheduledTasks = ScheduledTaskRemoval,
    RemovingServices = ServiceRemoval
}
