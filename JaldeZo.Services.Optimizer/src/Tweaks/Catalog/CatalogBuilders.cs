using JaldeZo.Core.Tweaks;

namespace JaldeZo.Services.Optimizer.Tweaks.Catalog;

/// <summary>
/// Primitivas y constantes de fuente compartidas por los ajustes del catálogo.
/// </summary>
internal static class CatalogBuilders
{
    /// <summary>
    /// This is the fallback source that Src uses when it is called with no URLs.
    /// </summary>
    internal const string PrivacySource =
        "https://learn.microsoft.com/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services";

    /// <summary>
    /// User-level helpers write to HKCU and machine-level helpers write to HKLM. The hive decides
    /// whether admin rights are needed, so it should match the Requirements chosen for the tweak.
    /// </summary>
    internal static RegistryValueOperation UserDword(string path, string name, int value) =>
        new(RegistryHive.CurrentUser, path, name, RegistryValueKindEx.Dword, value);

    internal static RegistryValueOperation UserString(string path, string name, string value) =>
        new(RegistryHive.CurrentUser, path, name, RegistryValueKindEx.String, value);

    internal static RegistryValueOperation MachineDword(string path, string name, int value) =>
        new(RegistryHive.LocalMachine, path, name, RegistryValueKindEx.Dword, value);

    /// <summary>
    /// The requiresSignOut flag maps onto RequiresReboot, so any tweak that needs a logoff is reported as
    /// needing a reboot. A restart of Explorer needs neither, so that flag adds no requirement.
    /// Admin rights are never required here.
    /// </summary>
    internal static TweakRequirements UserOnly(bool requiresSignOut = false, bool requiresExplorerRestart = false) =>
        new() { RequiresAdmin = false, RequiresReboot = requiresSignOut };

    internal static TweakRequirements MachineWide() =>
        new() { RequiresAdmin = true };

    /// <summary>
    /// Returns the params array as is, without copying it.
    /// </summary>
    internal static IReadOnlyList<string> Terms(params string[] terms) => terms;

    /// <summary>
    /// An empty call falls back to PrivacySource, so an entry is never left without a source.
    /// </summary>
    internal static IReadOnlyList<string> Src(params string[] urls) =>
        urls.Length == 0 ? new[] { PrivacySource } : urls;

    /// <summary>
    /// The ops are wrapped read-only, so callers cannot change a definition's operations after it
    /// is built.
    /// </summary>
    internal static IReadOnlyList<TweakOperation> Ops(params TweakOperation[] ops) =>
        Array.AsReadOnly(ops);
}
