namespace JaldeZo.Services.Optimizer;

/// <summary>Atributo de solo lectura de los archivos de configuración (un archivo ausente se ignora).</summary>
internal static class FileAttributeHelper
{
    /// <summary>True si el archivo existe y es de solo lectura.</summary>
    public static bool IsReadOnly(string path) =>
        File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);

    /// <summary>Quita el solo lectura, si el archivo existe.</summary>
    public static void ClearReadOnly(string path)
    {
        if (IsReadOnly(path))
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>Marca el archivo como de solo lectura, si existe.</summary>
    public static void SetReadOnly(string path)
    {
        if (File.Exists(path))
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
    }
}
