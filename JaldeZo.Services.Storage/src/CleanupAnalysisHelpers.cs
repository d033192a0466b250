using System.Security.Cryptography;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Storage;

/// <summary>
/// Inspección de ficheros/carpetas para el análisis de limpieza.
/// </summary>
public interface ICleanupFileInspector
{
    bool IsReparsePoint(string path);

    System.DateTime GetDirectoryLastWriteTimeUtc(string path);

    /// <summary>Último mtime (UTC) de cualquier fichero bajo la carpeta.</summary>
    System.DateTime GetDirectoryNewestWriteTimeUtc(string path);
}

public interface IRecycleBinService
{
    /// <summary>
    /// isDirectory tells the implementation whether the path names a folder or a single file.
    /// </summary>
    void SendToRecycleBin(string path, bool isDirectory);
}
