namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Escritor del informe de «última voluntad»: deja a disco el contexto de una caída.
/// </summary>
public interface ILastWillWriter
{
    /// <summary>Escribe el informe y devuelve su ruta, o null si no se escribió.</summary>
    string? Write(string kind, Exception? exception, string? note = null);
}
