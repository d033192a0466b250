using System.IO;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Guarda frente a la suplantación por enlaces de sistema de archivos: symlinks y uniones
/// (junctions). Rutas como Datos/Respaldos/Juegos son escribibles sin privilegios, así que
/// ahí un atacante puede colocar una unión que redirija las escrituras. Recorre la ruta pieza
/// a pieza, de la hoja a la raíz, comprobando que NINGUNA pieza existente es un punto de
/// reanálisis con destino de enlace; una pieza que no se puede inspeccionar cuenta como enlace.
/// </summary>
internal static class FileLinkGuard
{
    /// <summary>
    /// La primera pieza de la ruta, raíz incluida, que es enlace o no se puede inspeccionar.
    /// Null cuando la ruta está íntegramente a salvo o viene vacía.
    /// </summary>
    public static string? FindLink(string? path)
    {
        // Blank or null input yields null, so a caller that passes nothing gets "no link found"
        // rather than a rejection.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // TrimEnd para que GetDirectoryName suba de nivel ya desde la primera vuelta.
        var full = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // GetDirectoryName sube un nivel por cada vuelta y la raíz termina devolviendo null.
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // Each piece is checked from the leaf upwards, so the deepest linked piece is the one
            // reported, not the root-most one.
            if (IsLinkOrUninspectable(current))
                return current;
        }

        return null;
    }

    /// <summary>Mensaje dirigido al operador explicando el rechazo de una ruta enlazada.</summary>
    public static string Rejection(string link) =>
        "la ruta atraviesa un enlace simbólico o unión (junction): " + link;

    /// <summary>
    /// Punto de entrada de las operaciones de escritura y borrado: aborta si la ruta pasa por
    /// un enlace.
    /// </summary>
    public static void ThrowIfLinked(string path)
    {
        // Callers use this right before writing or deleting, so a linked path never reaches the
        // file operation.
        var link = FindLink(path);
        if (link is not null)
            throw new IOException("Operación cancelada por seguridad: " + Rejection(link));
    }

    /// <summary>
    /// Cierto si la pieza existe y es un punto de reanálisis con destino de enlace, o si no
    /// se puede inspeccionar.
    /// </summary>
    private static bool IsLinkOrUninspectable(string path)
    {
        try
        {
            var info = Directory.Exists(path)
                ? (FileSystemInfo)new DirectoryInfo(path)
                : new FileInfo(path);

            // A piece that does not exist yet counts as not linked, so a path to a file about to
            // be created still passes.
            return info.Exists
                && info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && info.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing closed: if a piece cannot be inspected, the path is treated as linked
            // instead of being let through.
            return true;
        }
    }
}
