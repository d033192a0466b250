/*
 * A power setting tweak step keyed by GUID strings, with separate AC and DC values.
 */
namespace JaldeZo.Core.Tweaks;

public sealed record PowerSettingOperation(
    string SubgroupGuid,
    string SettingGuid,
    int AcValue,
    int DcValue) : TweakOperation;
