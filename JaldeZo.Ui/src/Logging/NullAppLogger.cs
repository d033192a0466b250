/*
 * Logger that discards every message; its empty LogLocation means there is no log file.
 */
namespace JaldeZo.Ui.Logging;

public sealed class NullAppLogger : IAppLogger
{
    public string LogLocation => string.Empty;
    public void Info(string message)
    {
    }

    public void Warn(string message, Exception? exception = null)
    {
    }

    public void Error(string message, Exception? exception = null)
    {
    }
}
