/*
 * Seven kinds of config file location, numbered 0 to 6.
 */
namespace JaldeZo.Core.Models;

public enum ConfigPathType
{
    SteamUserData = 0,
    SteamCommon = 1,
    UserDocuments = 2,
    LocalAppData = 3,
    SavedGames = 4,
    Standalone = 5,
    AppData = 6,
}
