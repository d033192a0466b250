/*
 * Result states, numbered 0 to 4, for securing a protected directory.
 */
namespace JaldeZo.Services.Uninstaller;

public enum ProtectedDirectoryStatus
{
    Secured = 0,
    Repaired = 1,
    AlreadySecure = 2,
    Failed = 3,
    Unsupported = 4
}
