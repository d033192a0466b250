/*
 * Seven launcher kinds numbered 0 to 6, with Standalone last.
 */
namespace JaldeZo.Core.Models;

public enum LauncherType
{
    Steam = 0,
    BattleNet = 1,
    Epic = 2,
    Riot = 3,
    EA = 4,
    Ubisoft = 5,
    Standalone = 6,
}
