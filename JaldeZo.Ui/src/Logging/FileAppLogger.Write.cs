using System.IO;
using System.Text;

namespace JaldeZo.Ui.Logging;

public sealed partial class FileAppLogger
{
    // Una línea por entrada en el archivo del día. El archivo se abre compartido para que otra
    // instancia del registro pueda añadir a la vez; un fallo de E/S nunca llega al llamador.
    private void Write(string level, string message, Exception? exception)
    {
        var line = new StringBuilder()
            .Append(_now().ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ")
            .Append(message);
        if (exception is not null)
        {
            line.AppendLine().Append(exception);
        }

        line.AppendLine();
        var bytes = Encoding.UTF8.GetBytes(line.ToString());

        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                using var stream = new FileStream(LogLocation, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
