/*
 * Contract copying one file from source to destination, returning a long.
 */
namespace JaldeZo.Services.Recovery;

public interface IShareTolerantFileCopier
{
    long Copy(string source, string destination);
}
