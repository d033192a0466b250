/*
 * Puts three directory paths, a file-existence check and a list of package directories behind one
 * interface so callers can swap in another implementation.
 */
namespace JaldeZo.Infrastructure;

public interface ISystemToolEnvironment
{
    string SystemDirectory { get; }
    string WindowsDirectory { get; }
    string ProgramFiles { get; }
    bool FileExists(string path);
    IReadOnlyList<string> GetAppInstallerPackageDirectories();
}
