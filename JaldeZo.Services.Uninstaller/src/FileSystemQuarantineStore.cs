using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.SafetyNet;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Implementación por sistema de archivos del almacén de cuarentena. Asegura la carpeta de
/// cuarentena y su carpeta padre con un DACL protegido y mueve el ítem dentro; si el DACL no
/// puede aplicarse, usa una carpeta corriente.
/// </summary>
public sealed class FileSystemQuarantineStore : IQuarantineStore
{
    private readonly ProtectedAcl _acl;

    /// <summary>Crea el almacén con el DACL protegido de producción.</summary>
    public FileSystemQuarantineStore()
        : this(ProtectedAcl.Default)
    {
    }

    /// <summary>Crea el almacén con una fábrica de DACL protegido explícita.</summary>
    internal FileSystemQuarantineStore(ProtectedAcl acl)
    {
        // A null factory fails here at construction rather than at the first move.
        _acl = acl ?? throw new ArgumentNullException(nameof(acl));
    }

    /// <summary>Último resultado de aseguración de la carpeta de cuarentena (diagnóstica).</summary>
    public ProtectedDirectoryResult? LastAclResult { get; private set; }

    /// <inheritdoc />
    public Task<QuarantineEntry> MoveAsync(
        string originalPath,
        string quarantineFolder,
        string uniquePrefix,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Directory is checked first, so a directory path is never treated as a file.
        bool isDirectory = Directory.Exists(originalPath);
        if (!isDirectory && !File.Exists(originalPath))
        {
            throw new FileNotFoundException("El elemento a poner en cuarentena no existe.", originalPath);
        }

        // The folder is secured before the move, so the item never lands in a folder without its
        // protected DACL when protection succeeds.
        SecureQuarantine(quarantineFolder);

        // Trailing separators are trimmed so that "C:\App\" yields "App" instead of an empty name.
        // Sanitize falls back to "item".
        string name = Sanitize(Path.GetFileName(originalPath.TrimEnd('\\', '/')));
        // For example, prefix "20ab" and name "App" give "<folder>\20ab_App". The prefix is the
        // only thing that keeps two items with the same name apart.
        string quarantinePath = Path.Combine(quarantineFolder, uniquePrefix + "_" + name);
        // The move never overwrites an earlier entry; a collision throws before anything is moved.
        if (File.Exists(quarantinePath) || Directory.Exists(quarantinePath))
        {
            throw new IOException("El destino de cuarentena ya existe: " + quarantinePath);
        }

        MovePath(originalPath, quarantinePath, isDirectory);

        // Con la carpeta protegida, el ítem recupera la ACL heredada de ella y pasa a ser
        // propiedad de Administrators.
        if (LastAclResult is { IsProtected: true })
        {
            // The reset is skipped when protection failed or when a parent failure was recorded,
            // because inheriting from an ordinary folder would give no confinement.
            QuarantineItemAcl.ResetToInherited(quarantinePath, makeAdministratorsOwner: true);
        }

        return Task.FromResult(new QuarantineEntry(originalPath, quarantinePath, isDirectory));
    }

    private void SecureQuarantine(string quarantineFolder)
    {
        // Se asegura primero la carpeta padre y luego la de cuarentena; un fallo en la
        // carpeta padre prevalece en el resultado registrado.
        string? rootParent = Path.GetDirectoryName(Path.GetFullPath(quarantineFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A quarantine folder at a drive root has no parent, so only the folder itself is secured.
        ProtectedDirectoryResult? rootSecurity = string.IsNullOrEmpty(rootParent)
            ? null
            : ProtectedDirectory.EnsureSecure(rootParent, _acl);

        // The parent is secured before the folder, so the folder is created under an
        // already-protected parent.
        ProtectedDirectoryResult folderSecurity = ProtectedDirectory.EnsureSecure(
            quarantineFolder, _acl);
        if (folderSecurity.Status is ProtectedDirectoryStatus.Failed)
        {
            // Sin DACL protegido se usa una carpeta corriente.
            Directory.CreateDirectory(quarantineFolder);
        }

        // A failed parent is recorded even when the folder itself succeeded, which stops the item
        // from being reset to inherited.
        LastAclResult = rootSecurity is { Status: ProtectedDirectoryStatus.Failed }
            ? rootSecurity
            : folderSecurity;
    }

    /// <inheritdoc />
    public Task RestoreAsync(QuarantineEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        cancellationToken.ThrowIfCancellationRequested();

        // The entry may come from persisted data, so both paths are checked before anything on
        // disk is touched.
        RequireLocalAbsolute(entry.OriginalPath);
        RequireLocalAbsolute(entry.QuarantinePath);

        // Restore never overwrites; if something now occupies the original location, the item
        // stays in quarantine.
        if (File.Exists(entry.OriginalPath) || Directory.Exists(entry.OriginalPath))
        {
            throw new IOException(
                "No se restaura: el destino original ya existe: " + entry.OriginalPath);
        }

        string? parent = Path.GetDirectoryName(entry.OriginalPath);
        if (!string.IsNullOrEmpty(parent))
        {
            // Recreates any missing ancestors of the original location, since they may have been
            // removed after the move.
            Directory.CreateDirectory(parent);
        }

        MovePath(entry.QuarantinePath, entry.OriginalPath, entry.IsDirectory);

        // El ítem restaurado recupera la ACL heredada de su ubicación original.
        QuarantineItemAcl.ResetToInherited(entry.OriginalPath, makeAdministratorsOwner: false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Las rutas de una entrada a restaurar deben ser locales, absolutas y sin segmentos
    /// <c>..</c>; las que produce <see cref="MoveAsync"/> siempre lo son.
    /// </summary>
    private static void RequireLocalAbsolute(string path)
    {
        string trimmed = path?.Trim() ?? string.Empty;
        // UNC paths starting with two slashes of either kind, relative paths and paths with ".." segments are rejected.
        // Whitespace-only or null input also fails.
        if (trimmed.Length == 0 || PathGuard.IsUncOrDevicePath(trimmed) ||
            !Path.IsPathFullyQualified(trimmed) ||
            trimmed.Split('\\', '/').Contains(".."))
        {
            throw new InvalidOperationException(
                "Ruta de cuarentena no permitida para restaurar: " + path);
        }
    }

    private static void MovePath(string source, string destination, bool isDirectory)
    {
        if (!isDirectory)
        {
            File.Move(source, destination);
            return;
        }

        try
        {
            Directory.Move(source, destination); // rápido en el mismo volumen
        }
        catch (IOException) when (!Directory.Exists(destination) &&
            !string.Equals(
                Path.GetPathRoot(Path.GetFullPath(source)),
                Path.GetPathRoot(Path.GetFullPath(destination)),
                StringComparison.OrdinalIgnoreCase))
        {
            // Cross-volume directory moves fail in Directory.Move, so the tree is copied and then
            // the source is deleted. The source is removed only after a complete copy.
            CopyDirectory(source, destination);
            Directory.Delete(source, recursive: true);
        }
    }

    internal static void CopyDirectory(string source, string destination)
    {
        // Recorded before copying, so cleanup never deletes a destination that was already there.
        bool destinationExisted = Directory.Exists(destination) || File.Exists(destination);
        try
        {
            CopyTree(source, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Una copia entre volúmenes fallida no deja un árbol parcial.
            if (!destinationExisted)
            {
                TryDeletePartialCopy(destination);
            }

            throw;
        }
    }

    private static void CopyTree(string source, string destination)
    {
        // The root is checked too, so a junction passed as the item itself is refused.
        RefuseReparsePoint(source);
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
        {
            RefuseReparsePoint(file);
            // With overwrite false, a name clash raises IOException, which triggers the
            // partial-copy cleanup.
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
        }

        foreach (string dir in Directory.GetDirectories(source))
        {
            // Each subdirectory goes back through CopyTree, so reparse points are refused at every
            // depth.
            CopyTree(dir, Path.Combine(destination, Path.GetFileName(dir)));
        }
    }

    // CopyTree solo copia ficheros y directorios corrientes; los puntos de reanálisis se
    // rechazan para que ningún vínculo arrastre datos de fuera del árbol copiado.
    private static void RefuseReparsePoint(string path)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException(
                "No se pone en cuarentena un elemento que contiene un punto de reanálisis " +
                "(vínculo o unión): " + path);
        }
    }

    private static void TryDeletePartialCopy(string destination)
    {
        try
        {
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Solo diagnóstico: el fallo de la copia se relanza de todos modos.
            System.Diagnostics.Trace.TraceWarning(
                $"No se pudo eliminar la copia parcial de cuarentena '{destination}': {ex.Message}");
        }
    }

    private static string Sanitize(string name)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        // A name that becomes empty or blank falls back to "item", so the destination never ends
        // with a bare "prefix_".
        return string.IsNullOrWhiteSpace(name) ? "item" : name;
    }
}
