namespace JaldeZo.Core.Models;

/// <summary>
/// Category of user data being backed up by <c>IRecoveryService</c>.
/// </summary>
public enum BackupCategory
{
    /// <summary>Browser profiles — sensitive: cookies, sessions, saved passwords.</summary>
    Browsers = 0,

    /// <summary>Game saves — may contain account-linked data.</summary>
    GameSaves = 1,
}
