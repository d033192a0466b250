/*
 * Holds fixed lookup data for the debloat tweaks: registry key paths, scheduled-task paths, a map
 * from setting keys to Windows service names, and a table of registry changes grouped by setting
 * key. Nothing here runs or writes anything. The tables only supply data, and whichever code reads
 * them decides how an entry is applied or reverted. Every key path starts with an abbreviated HKLM
 * or HKCU hive followed by a backslash-separated subpath.
 */
namespace JaldeZo.Services.Optimizer;

using System;
using System.Security.Cryptography;
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;


internal static class DebloatTweakTables
{
    /// <summary>
    /// Key paths are shared by several table entries, so a change here affects every tweak that
    /// names the same constant.
    /// </summary>
    public const string LocationConsentKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";
    public const string LocationPolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors";
    public const string AdvertisingHkcuKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
    public const string AdvertisingHklmKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo";
    public const string DataCollectionKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection";
    public const string CopilotExplorerKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    public const string CopilotPolicyHkcuKey = @"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot";
    public const string CopilotPolicyHklmKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot";
    public const string WindowsAiHklmKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsAI";
    public const string WindowsAiHkcuKey = @"HKCU\Software\Policies\Microsoft\Windows\WindowsAI";
    public const string SearchHkcuKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Search";
    public const string ExplorerPolicyKey = @"HKCU\Software\Policies\Microsoft\Windows\Explorer";
    public const string WindowsSearchPolicyKey = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\Windows Search";
    public const string DesktopMetricsKey = @"HKCU\Control Panel\Desktop";
    public const string WindowMetricsKey = @"HKCU\Control Panel\Desktop\WindowMetrics";
    public const string VisualEffectsKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";
    /// <summary>
    /// Both classic context-menu paths share one CLSID, and the InprocServer32 path is that key
    /// with one more segment.
    /// </summary>
    public const string ClassicContextMenuKey = @"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    public const string ClassicContextMenuInprocKey = @"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
    /// <summary>
    /// Only the parent of the per-service keys is given here. A service's own key is this path plus
    /// a backslash and one of the service names mapped below.
    /// </summary>
    public const string ServicesBaseKey = @"HKLM\SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Each entry is a full Task Scheduler path that starts at the root folder with a leading
    /// backslash, such as the Consolidator task under the Customer Experience Improvement Program
    /// folder.
    /// </summary>
    public static readonly string[] CeipTasks =
    [
        @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
        @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
        @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
        @"\Microsoft\Windows\Autochk\Proxy",
    ];

    /// <summary>
    /// Lookups ignore case because of StringComparer.OrdinalIgnoreCase, so "Services.Fax" and
    /// "services.fax" both yield "Fax". The service names on the right are kept with their exact
    /// casing. All keys share the "services." prefix, which keeps them apart from the telemetry, ai
    /// and animations keys of RegistryTweaks.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ServiceKeyToServiceName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["services.maps_broker"] = "MapsBroker",
        ["services.fax"] = "Fax",
        ["services.retail_demo"] = "RetailDemo",
        ["services.wisvc"] = "wisvc",
        ["services.remote_registry"] = "RemoteRegistry",
        ["services.dmwappush"] = "dmwappushservice",
        ["services.aj_router"] = "AJRouter",
        ["services.tablet_input"] = "TabletInputService",
        ["services.smart_card"] = "SCardSvr",
        ["services.trkwks"] = "TrkWks",
        ["services.mixed_reality"] = "MixedRealityOpenXRSvc",
        ["services.wbio_srvc"] = "WbioSrvc",
        ["services.wer_svc"] = "WerSvc",
        ["services.print_spooler"] = "Spooler",
        ["services.bluetooth"] = "bthserv",
        ["services.xbox_live"] = "XblAuthManager",
        ["services.phone_svc"] = "PhoneSvc",
        ["services.wallet_svc"] = "WalletService",
        ["services.parental_controls"] = "WpcMonSvc",
        ["services.sensor_svc"] = "SensorService",
        ["services.sysmain"] = "SysMain",
        ["services.windows_update"] = "wuauserv",
        ["services.wmp_network"] = "WMPNetworkSvc",
        ["services.remote_access"] = "RemoteAccess",
        ["services.lltdsvc"] = "lltdsvc",
    };

    /// <summary>
    /// This dictionary uses the default comparer, so its keys match case-sensitively, unlike
    /// ServiceKeyToServiceName. Each RegistryChange is built from a key path, a value name and two
    /// values, in that order. The C# type of each literal is kept: MenuShowDelay gets the strings
    /// "0" and "400", while VisualFXSetting gets the ints 3 and 1. One setting key can touch
    /// several hives; for example, ai.copilot_button writes TurnOffWindowsCopilot under both HKCU
    /// and HKLM.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<RegistryChange>> RegistryTweaks = new Dictionary<string, IReadOnlyList<RegistryChange>>
    {
        ["telemetry.location_sensor"] =
        [
            new(LocationConsentKey, "Value", "Deny", "Allow"),
            new(LocationPolicyKey, "DisableLocation", 1, 0),
            new(LocationPolicyKey, "DisableLocationScripting", 1, 0),
        ],
        ["telemetry.advertising_id"] =
        [
            new(AdvertisingHkcuKey, "Enabled", 0, 1),
            new(AdvertisingHklmKey, "DisabledByGroupPolicy", 1, 0),
        ],
        ["telemetry.ceip_tasks"] =
        [
            new(DataCollectionKey, "AllowTelemetry", 0, 3),
            new(DataCollectionKey, "MaxTelemetryAllowed", 0, 3),
        ],
        ["ai.copilot_button"] =
        [
            new(CopilotExplorerKey, "ShowCopilotButton", 0, 1),
            new(CopilotPolicyHkcuKey, "TurnOffWindowsCopilot", 1, 0),
            new(CopilotPolicyHklmKey, "TurnOffWindowsCopilot", 1, 0),
        ],
        ["ai.windows_recall"] =
        [
            new(WindowsAiHklmKey, "DisableAIDataAnalysis", 1, 0),
            new(WindowsAiHkcuKey, "DisableAIDataAnalysis", 1, 0),
            new(CopilotPolicyHklmKey, "DisableRecall", 1, 0),
        ],
        ["ai.bing_start_search"] =
        [
            new(SearchHkcuKey, "BingSearchEnabled", 0, 1),
            new(SearchHkcuKey, "CortanaConsent", 0, 1),
            new(ExplorerPolicyKey, "DisableSearchBoxSuggestions", 1, 0),
            new(WindowsSearchPolicyKey, "AllowCortana", 0, 1),
            new(WindowsSearchPolicyKey, "ConnectedSearchUseWeb", 0, 1),
            new(WindowsSearchPolicyKey, "DisableWebSearch", 1, 0),
        ],
        ["animations.responsive_windows"] =
        [
            new(DesktopMetricsKey, "MenuShowDelay", "0", "400"),
            new(WindowMetricsKey, "MinAnimate", "0", "1"),
            new(VisualEffectsKey, "VisualFXSetting", 3, 1),
        ],
    };
}
