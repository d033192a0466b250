using System.IO;

namespace JaldeZo.Services.Storage;

using System.Diagnostics;

/// <summary>
/// Implementación del inspector que consulta atributos reales del sistema de
/// archivos.
/// </summary>
public sealed class CleanupFileInspector : ICleanupFileInspector
{
    /// <summary>
    /// Returns true both for a real reparse point and for any unreadable path, so callers treat
    /// true as "do not delete".
    /// </summary>
    public bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        // Ruta que desaparece entre el escaneo y el borrado: ya no
        // existe, así que no puede ser un punto de reanálisis.
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }

        // Cualquier otro fallo de E/S, permisos o ruta inválida sí se trata como
        // potencialmente no seguro: mejor no borrar que asumir que todo va bien.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Trace.TraceWarning($"No se pudo inspeccionar '{path}', se trata como no seguro: {ex}");
            return true;
        }
    }

    public DateTime GetDirectoryLastWriteTimeUtc(string path)
        => Directory.GetLastWriteTimeUtc(path);

    /// <summary>
    /// Returns the latest write time of the folder or any entry below it, skipping reparse points
    /// and inaccessible entries.
    /// </summary>
    public DateTime GetDirectoryNewestWriteTimeUtc(string path)
    {
        var newest = Directory.GetLastWriteTimeUtc(path);

        // Los puntos de reanálisis (junction/symlink del propio árbol) se OMITEN
        // de la recursión: recorrer enlaces de forma ingenua puede entrar en bucles
        // infinitos.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", options))
        {
            // Entries can vanish during enumeration; this call is not guarded, so such a race
            // surfaces as an exception to the caller.
            var entryTime = File.GetLastWriteTimeUtc(entry);
            if (entryTime > newest)
            {
                newest = entryTime;
            }
        }

        return newest;
    }
}
