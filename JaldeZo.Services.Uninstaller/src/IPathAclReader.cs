/*
 * Reads a PathSecuritySnapshot for one path, either a file or a directory.
 */
namespace JaldeZo.Services.Uninstaller;

public interface IPathAclReader
{
    PathSecuritySnapshot Read(string path, bool isDirectory);
}
