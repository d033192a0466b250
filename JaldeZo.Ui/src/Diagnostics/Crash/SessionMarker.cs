using System.Globalization;
using System.IO;

namespace JaldeZo.Ui.Diagnostics.Crash;

/// <summary>
/// Expediente de la sesión: un archivo que existe mientras JaldeZo corre y que solo el cierre
/// limpio borra. Si al arrancar sigue ahí, la sesión anterior terminó de forma anómala.
/// </summary>
public sealed class SessionMarker
{
    /// <summary>Nombre del archivo de la sesión abierta.</summary>
    public const string FileName = "sesion-abierta.txt";

    private readonly string _path;

    public SessionMarker(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>
    /// Lee cómo acabó la sesión anterior y abre el expediente de esta. Un fallo de E/S se
    /// trata como sesión anterior limpia: el aviso nunca se inventa.
    /// </summary>
    public PreviousSession Begin()
    {
        var previous = ReadPrevious();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path,
                DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine +
                "pid " + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return previous;
    }

    /// <summary>Cierra el expediente: la próxima sesión verá un cierre limpio.</summary>
    public void MarkCleanExit()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private PreviousSession ReadPrevious()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new PreviousSession(false, null);
            }

            var firstLine = File.ReadLines(_path).FirstOrDefault();
            return new PreviousSession(true,
                DateTime.TryParse(firstLine, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var started)
                    ? started
                    : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PreviousSession(false, null);
        }
    }
}
