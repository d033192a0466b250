/*
 * Names a set of tweak ids. It counts as pro unless its Id is in TweakAccessPolicy's ordinal
 * free-profile list.
 */
namespace JaldeZo.Ui.Optimize;

public sealed record TweakProfile(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> TweakIds)
{
    public bool IsProProfile => TweakAccessPolicy.GetProfileAccess(this) == TweakAccess.Pro;
}
