/*
 * Lists the registry values that the gaming optimisation writes. Each entry pairs a key path and a
 * value name with its target data and a policy for when the key is absent. The per-interface TCP
 * entries are built from the adapter GUID, so each call to For builds a new list.
 */
using System.Collections.Generic;

namespace JaldeZo.Services.Network;

/// <summary>Un valor de registro que compone la optimización para juegos.</summary>
internal sealed record RegistryTweak(
    string Key,
    string Name,
    object Value,
    MissingKeyPolicy WhenKeyMissing);

internal static class GamingRegistryCatalog
{
    /// <summary>
    /// Every journal snapshot of these writes is stamped with this tag. Restore rolls back by the
    /// same tag, so changing the tag separates new records from those already stored.
    /// </summary>
    public const string Origin = "Network";

    public const string TcpParameters = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    public const string PschedPolicy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\Psched";
    public const string SystemProfile = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    public const string GamesTask = $@"{SystemProfile}\Tasks\Games";

    /// <summary>
    /// The GUID is inserted as given. For example, "{ABC}" yields the Parameters key followed by
    /// \Interfaces\{ABC}.
    /// </summary>
    public static string InterfaceKey(string interfaceGuid) => $@"{TcpParameters}\Interfaces\{interfaceGuid}";

    /// <summary>
    /// How the applier treats a missing key: Fail reports an error, Create writes anyway, and Skip
    /// drops the tweak silently. So a missing interface key is an error, a missing Games task key
    /// is ignored, and the other keys are created.
    /// </summary>
    public static IReadOnlyList<RegistryTweak> For(string interfaceGuid) => new List<RegistryTweak>
    {
        new(InterfaceKey(interfaceGuid), "TcpAckFrequency", 1, MissingKeyPolicy.Fail),
        new(InterfaceKey(interfaceGuid), "TcpDelAckTicks", 0, MissingKeyPolicy.Fail),
        new(PschedPolicy, "NonBestEffortLimit", 0, MissingKeyPolicy.Create),
        new(TcpParameters, "DefaultTTL", 64, MissingKeyPolicy.Create),
        new(TcpParameters, "EnableDCA", 1, MissingKeyPolicy.Create),
        new(TcpParameters, "MaxUserPort", 65534, MissingKeyPolicy.Create),
        new(TcpParameters, "TcpTimedWaitDelay", 30, MissingKeyPolicy.Create),
        new(SystemProfile, "NetworkThrottlingIndex", NetworkThrottlingOff, MissingKeyPolicy.Create),
        new(SystemProfile, "SystemResponsiveness", 0, MissingKeyPolicy.Create),
        new(GamesTask, "GPU Priority", 8, MissingKeyPolicy.Skip),
        new(GamesTask, "Priority", 6, MissingKeyPolicy.Skip),
        new(GamesTask, "Scheduling Category", "High", MissingKeyPolicy.Skip)
    };

    /// <summary>DWORD de 32 bits sin signo 0xFFFFFFFF; como <c>int</c> es <c>-1</c>.</summary>
    public static readonly int NetworkThrottlingOff = -1;
}
