/*
 * Internal interface that covers existence checks, reparse-point detection, and creating, applying
 * or reading a directory's access-control security; reads return the broader FileSystemSecurity
 * type, while writes take DirectorySecurity.
 */
namespace JaldeZo.Infrastructure.Update;

using System.Security.AccessControl;

internal interface IDirectoryAclStore
{
    bool Exists(string path);
    bool IsReparsePoint(string path);
    void Create(string path, DirectorySecurity security);
    void Apply(string path, DirectorySecurity security);
    FileSystemSecurity Read(string path);
}
