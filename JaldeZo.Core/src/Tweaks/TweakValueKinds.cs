/*
 * Checks that a value's runtime type fits a registry value kind.
 */
using Microsoft.Win32;

namespace JaldeZo.Core.Tweaks;

public static class TweakValueKinds
{
    /// <summary>
    /// Signed and unsigned integers both match DWord and QWord; a kind not listed never matches,
    /// and 5L fails DWord.
    /// </summary>
    public static bool Matches(RegistryValueKindEx kind, object? value) => kind switch
    {
        RegistryValueKindEx.DWord => value is int or uint,
        RegistryValueKindEx.QWord => value is long or ulong,
        RegistryValueKindEx.String or RegistryValueKindEx.ExpandString => value is string,
        RegistryValueKindEx.MultiString => value is System.Collections.Generic.IEnumerable<string> && value is not string,
        RegistryValueKindEx.Binary => value is byte[],
        _ => false,
    };
}
