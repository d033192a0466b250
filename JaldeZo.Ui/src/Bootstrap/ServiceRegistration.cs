using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Tweaks;
using JaldeZo.Infrastructure;
using JaldeZo.SafetyNet;
using JaldeZo.Services.Hardware;
using JaldeZo.Services.Network;
using JaldeZo.Services.Optimizer;
using JaldeZo.Services.Optimizer.Tweaks;
using JaldeZo.Services.Optimizer.Tweaks.Catalog;
using JaldeZo.Services.Recovery;
using JaldeZo.Services.Security;
using JaldeZo.Services.Storage;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Games;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Navigation;
using JaldeZo.Ui.Optimize;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.RecoveryUi;
using JaldeZo.Ui.Services;
using JaldeZo.Ui.Uninstall;
using JaldeZo.Ui.Updates;
using JaldeZo.Ui.ViewModels;
using JaldeZo.Ui.ZeroMode;

namespace JaldeZo.Ui.Bootstrap;

/// <summary>
/// Composition root: single place where the application's services are wired.
/// Keeping registrations centralized here lets us validate the graph at startup
/// (see <see cref="StrictOptions"/>) instead of discovering missing bindings at first use.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Whether the manifest URL may be overridden from cross-process sources when it is resolved.
    /// </summary>
    private const bool AllowManifestUrlOverride = false;

    /// <summary>
    /// Infrastructure and safety only — no View/ViewModel registrations. Use this from the
    /// no-protocol CLI so a mistakenly wired WPF type cannot be constructed on the console path.
    /// </summary>
    public static IServiceCollection AddJaldeZoServices(this IServiceCollection services)
    {
        // Fail fast on a null collection, before any helper tries to register into it.
        ArgumentNullException.ThrowIfNull(services);

        // Resolution is lazy, so call order does not matter for dependencies between groups. If a
        // service type is registered twice, the later registration wins for single resolution.
        AddInfrastructureAndSafety(services);
        AddHardwareStorageNetwork(services);
        AddOptimizerServices(services);
        AddRecoveryAndUninstaller(services);
        AddAutoUpdate(services);

        return services;
    }

    /// <summary>
    /// UI layer — WPF dispatcher, dialogs, shell and every ViewModel. Called by the desktop
    /// entry points only; the no-protocol CLI deliberately excludes it.
    /// </summary>
    public static IServiceCollection AddJaldeZoUiServices(this IServiceCollection services)
    {
        // Fail fast on a null collection, like the core entry point.
        ArgumentNullException.ThrowIfNull(services);

        // These registrations sit only on the desktop path. Services resolved on the console path
        // must not depend on them, or resolution fails there.
        services.AddSingleton<IAppLogger, FileAppLogger>();
        services.AddSingleton<IUserDialogs, WpfUserDialogs>();
        services.AddSingleton<IGameProfileChooser, WpfGameProfileChooser>();
        services.AddSingleton<IApplicationHost, WpfApplicationHost>();
        services.AddSingleton<IPurgeSelectionPrompt, WpfPurgeSelectionPrompt>();
        services.AddSingleton<GlobalExceptionHandler>();
        services.AddSingleton<UpdateFlowCoordinator>();
        services.AddSingleton<IPurgeCapableUninstaller, DeepUninstallerAdapter>();
        services.AddSingleton<UninstallPurgeCoordinator>();
        // Forward to the concrete singleton so both types share one coordinator. A separate
        // AddSingleton<IUninstallPurgeRunner, UninstallPurgeCoordinator> would build a second
        // instance with its own state.
        services.AddSingleton<IUninstallPurgeRunner>(sp =>
            sp.GetRequiredService<UninstallPurgeCoordinator>());
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IWindowActivationState, WpfWindowActivationState>();
        services.AddSingleton<RecoveryConfirmationCoordinator>();
        services.AddSingleton<LicenseKeyService>();
        services.AddSingleton<IProcessActions, WindowsProcessActions>();
        services.AddSingleton<IElevationService, WindowsElevationService>();
        services.AddSingleton<IGameRestoreReporter, GameRestoreReporter>();
        services.AddSingleton<JaldeZo.Ui.Licensing.ProGate>();
        // IProGate resolves to the same ProGate instance as the concrete registration, so code
        // that takes either type sees the same gate.
        services.AddSingleton<JaldeZo.Ui.Licensing.IProGate>(sp =>
            sp.GetRequiredService<JaldeZo.Ui.Licensing.ProGate>());
        services.AddSingleton<INavigationService, NavigationService>();

        // The shell is registered beside the tab ViewModels, not inside AddTabViewModels, so the
        // tabs can be registered without the shell.
        services.AddSingleton<ShellViewModel>();
        // AddTabViewModels also pulls in the Zero Mode services, so anything registered in
        // AddZeroModeServices is part of the desktop container.
        services.AddTabViewModels();

        return services;
    }

    /// <summary>
    /// Registers the per-tab ViewModels without starting the shell.
    /// This method only contains <c>AddSingleton</c> calls.
    /// </summary>
    public static IServiceCollection AddTabViewModels(this IServiceCollection services)
    {
        // All tab ViewModels are singletons, so each tab keeps one instance and its state across
        // navigation for the container's lifetime.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddSingleton<SecurityViewModel>();
        services.AddSingleton<SafetyViewModel>();
        services.AddSingleton<StorageViewModel>();
        services.AddSingleton<StartupViewModel>();
        services.AddSingleton<DriversViewModel>();
        services.AddSingleton<HardwareViewModel>();
        services.AddSingleton<UninstallerViewModel>();
        services.AddSingleton<RecoveryViewModel>();
        services.AddSingleton<BoostViewModel>();
        services.AddSingleton<DebloatViewModel>();

        // Optimize hub: tweak value reader, applied tweaks list and the hub itself.
        services.AddSingleton<ITweakValueReader, TweakValueReader>();
        services.AddSingleton<AppliedTweaksViewModel>();
        services.AddSingleton<JaldeZo.Ui.Optimize.OptimizeViewModel>();

        // Zero Mode — hands-off maximum performance.
        services.AddZeroModeServices();

        // The cleaner ViewModel's dependencies come from the core registrations, so
        // AddJaldeZoServices must also be called on the same collection.
        services.AddSingleton<CleanerViewModel>();

        services.AddSingleton<PowerViewModel>();
        services.AddSingleton<ESportsViewModel>();
        services.AddSingleton<PeripheralsViewModel>();

        return services;
    }

    /// <summary>
    /// Zero Mode — window closing, process snapshots, game detection, program launching,
    /// the settings store, the reopen profile, the session and its ViewModel.
    /// </summary>
    private static void AddZeroModeServices(this IServiceCollection services)
    {
        // Every Zero Mode service is a singleton, so the session, closer and forcer share the same
        // snapshot source, clock and settings store.
        services.AddSingleton<IWindowCloser, Win32WindowCloser>();
        services.AddSingleton<IZeroModeClock, SystemZeroModeClock>();
        services.AddSingleton<IProcessSnapshotSource, WindowsProcessSnapshotSource>();
        services.AddSingleton<IGameProcessDetector, CatalogGameProcessDetector>();
        services.AddSingleton<IProgramLauncher, ProcessProgramLauncher>();
        // The factory runs once, on first resolution, so ForThisMachine is read lazily and then
        // cached for the process lifetime.
        services.AddSingleton(_ => ProcessClassifierContext.ForThisMachine());
        // The protected state store is optional; the container resolves it when registered.
        services.AddSingleton<IZeroModeSettingsStore>(sp => new FileZeroModeSettingsStore(
            null, sp.GetService<IProtectedStateStore>()));
        services.AddSingleton<ProcessClassifier>();
        services.AddSingleton<ZeroModeCloser>();
        services.AddSingleton<ZeroModeForcer>();
        // The Windows folder path is read when ReopenProfile is first resolved, not when it is
        // registered. File.Exists is passed as a delegate, so each existence check happens at call
        // time.
        services.AddSingleton<ReopenProfile>(sp => new ReopenProfile(
            sp.GetRequiredService<IZeroModeSettingsStore>(),
            static p => System.IO.File.Exists(p),
            sp.GetRequiredService<IProgramLauncher>(),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
        services.AddSingleton<ZeroModeSession>();
        services.AddSingleton<ZeroModeViewModel>();
    }

    /// <summary>
    /// SafetyNetService is registered alongside the raw process, registry and file accessors in the
    /// same collection.
    /// </summary>
    private static void AddInfrastructureAndSafety(this IServiceCollection services)
    {
        // Infrastructure primitives — accessed only through SafetyNet by the rest of the app.
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<IRegistryAccessor, RegistryAccessor>();
        services.AddSingleton<IFileSystemAccessor, FileSystemAccessor>();
        services.AddSingleton<ISafetyNetService, SafetyNetService>();
        // Every consumer of ITweakCatalog gets the shared TweakCatalog.Default instance; the
        // container does not construct a new catalog.
        services.AddSingleton<ITweakCatalog>(_ => TweakCatalog.Default);
        // RollbackExtraPairs is built once from the catalog's All list at first resolution. Later
        // changes to the catalog are not reflected here.
        services.AddSingleton(sp => new RollbackExtraPairs(
            sp.GetRequiredService<ITweakCatalog>().All));
        services.AddSingleton<IRollbackJournal, FileRollbackJournal>();
        services.AddSingleton<JaldeZo.Core.Interfaces.IProtectedStateStore, ProtectedStateStore>();
        services.AddSingleton<IAppLicenseService, AppLicenseService>();
    }

    private static void AddHardwareStorageNetwork(this IServiceCollection services)
    {
        // Hardware
        services.AddSingleton<IHardwareMonitorSession, HardwareMonitorSession>();
        services.AddSingleton<IHardwareMonitorService, HardwareMonitorService>();
        services.AddSingleton<IDriverManagerService, DriverManagerService>();

        // Storage
        services.AddSingleton<IStorageAnalyzerService, StorageAnalyzerService>();

        // Network
        services.AddSingleton<INetworkAdapterProvider, SystemNetworkAdapterProvider>();
        services.AddSingleton<IPingProvider, SystemPingProvider>();
        services.AddSingleton<IDnsResolverProvider, SystemDnsResolverProvider>();
        services.AddSingleton<INetworkDiagnosticService, NetworkDiagnosticService>();

        // Security
        services.AddSingleton<IProcessAnomalyDetector, ProcessAnomalyDetector>();
        services.AddSingleton<IFileHasher, FileHasher>();
        services.AddSingleton<ISignatureVerifier, SignatureVerifier>();
        services.AddSingleton<ISecurityAuditorService, SecurityAuditorService>();
        services.AddSingleton<IDeepCleanerService, DeepCleanerService>();
        // The system cleaner is registered once and exposed through its interface.
        services.AddSingleton<SystemCleanerService>();
        // ISystemCleaner forwards to the SystemCleanerService singleton, so there is one cleaner
        // whichever type a consumer asks for.
        services.AddSingleton<ISystemCleaner>(sp => sp.GetRequiredService<SystemCleanerService>());
        services.AddSingleton<IDriveCapacityProvider, SystemDriveCapacityProvider>();
        services.AddHardwareTelemetryServices();

        // HardwareSnapshotCache is registered by its concrete type only. The game config optimizer
        // factory resolves it directly.
        services.AddSingleton<HardwareSnapshotCache>();
    }

    private static void AddOptimizerServices(this IServiceCollection services)
    {
        // Optimizer
        services.AddSingleton<IServiceKnowledgeBase, ServiceKnowledgeBase>();
        services.AddSingleton<IProfileFactory, ProfileFactory>();
        services.AddSingleton<IServiceAuditor, ServiceAuditor>();
        services.AddSingleton<ISystemOptimizerService, SystemOptimizerService>();
        services.AddSingleton<IMemoryCleanerService, MemoryCleanerService>();
        services.AddSingleton<IGameBoosterService, GameBoosterService>();

        // Tweak engine.
        services.AddSingleton<ISystemProfile, SystemProfile>();
        services.AddSingleton<ITweakServiceControl, ScTweakServiceControl>();
        services.AddSingleton<IPowerSettingControl, PowercfgSettingControl>();
        services.AddSingleton<IScheduledTaskControl, SchtasksTaskControl>();
        services.AddSingleton<ITweakEngine, TweakEngine>();
        services.AddSingleton<TweakBatchRunner>();

        // Power
        services.AddSingleton<IPowerPlanService, PowerPlanService>();
        services.AddSingleton<IPowerPlanCleanup, PowerPlanCleanup>();
        services.AddSingleton<IProcessLassoEngine, ProcessLassoEngine>();

        // Startup / processes
        services.AddSingleton<IStartupManagerService, StartupManagerService>();
        services.AddSingleton<ISystemHealthService, SystemHealthService>();
        services.AddSingleton<IWin11DebloatService, Win11DebloatService>();

        // Game-specific config optimizers + orchestrator.
        services.AddSingleton<ICpuTopologyProvider, WindowsCpuTopologyProvider>();
        services.AddSingleton<IGamePathResolver, GamePathResolver>();
        services.AddSingleton<ISteamLibraryLocator, SteamLibraryLocator>();
        services.AddSingleton<IGameOptimizerService, GameOptimizerService>();
        services.AddSingleton<IGpuProfileService, GpuProfileService>();
        services.AddSingleton<ITimerResolutionManager, WindowsTimerResolutionManager>();

        // VRAM probe is passed as a delegate so it is only queried when needed.
        services.AddSingleton<IGameConfigOptimizer>(sp => new GameConfigOptimizerService(
            sp.GetRequiredService<IFileSystemAccessor>(),
            sp.GetRequiredService<IGamePathResolver>(),
            GameBackupLocation.CreateDefault(sp.GetRequiredService<IGamePathResolver>()),
            sp.GetRequiredService<HardwareSnapshotCache>().GetVramMegabytes));

        // The orchestrator's registrations are added last in this group; any duplicate service
        // type registered there would override the ones above.
        services.AddSuperBoostGamerOrchestrator();
    }

    private static void AddRecoveryAndUninstaller(this IServiceCollection services)
    {
        // Uninstaller
        services.AddSingleton<IGameCatalogProvider, GameCatalogProvider>();
        services.AddSingleton<IUserAssistAnalyzer, UserAssistAnalyzer>();
        services.AddSingleton<IRegistryResidualScanner, RegistryResidualScanner>();
        services.AddSingleton<IFileSystemResidualScanner, FileSystemResidualScanner>();
        services.AddSingleton<IAppDiscoveryEngine, AppDiscoveryEngine>();
        services.AddSingleton<DeepUninstallerService>();
        // IDeepUninstallerService and the concrete DeepUninstallerService must resolve to one
        // object. Keep this as a forwarding factory, not a second type mapping.
        services.AddSingleton<IDeepUninstallerService>(sp => sp.GetRequiredService<DeepUninstallerService>());
        services.AddSingleton<IUninstallerService, UninstallerService>();

        // Recovery services & UI
        services.AddSingleton<ICbsLogParser, CbsLogParser>();
        services.AddSingleton<IDismOutputParser, DismOutputParser>();
        services.AddSingleton<ILicenseExtractor, LicenseExtractor>();
        services.AddSingleton<RecoveryService>();
        // Both recovery interfaces forward to the single RecoveryService registered just above, so
        // they share one instance and its state.
        services.AddSingleton<IRecoveryService>(sp => sp.GetRequiredService<RecoveryService>());
        // The same singleton, exposed through its confirmed-operations interface.
        services.AddSingleton<IRecoveryConfirmedOperations>(sp => sp.GetRequiredService<RecoveryService>());
    }

    private static void AddAutoUpdate(this IServiceCollection services)
    {
        // The manifest URL is resolved once from the environment, the local settings file
        // and the compiled default.
        services.AddSingleton(sp => new JaldeZo.Infrastructure.Update.AutoUpdateOptions
        {
            ManifestUrl = Updates.UpdateSettings.ResolveManifestUrl(
                Environment.GetEnvironmentVariable, Updates.UpdateSettings.DefaultSettingsPath(),
                sp.GetRequiredService<IAppLogger>(), AllowManifestUrlOverride),
        });
        // Only the options and the signature verifier come from the container. The other
        // constructor arguments are passed as null explicitly.
        services.AddSingleton<IAutoUpdateService>(sp => new AutoUpdateService(
            null,
            sp.GetRequiredService<JaldeZo.Infrastructure.Update.AutoUpdateOptions>(),
            sp.GetRequiredService<ISignatureVerifier>(),
            null,
            null,
            null));
    }

    /// <summary>
    /// Strict container options: the factory used by the composition roots (App, CLI, tests) to
    /// turn on build-time dependency + scope validation.
    /// </summary>
    public static ServiceProviderOptions StrictOptions { get; } = new()
    {
        ValidateOnBuild = true,
        ValidateScopes = true,
    };
}
