/*
 * Backs the application host with the real WPF process and Application object.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace JaldeZo.Ui.Lifecycle;

public sealed class WpfApplicationHost : IApplicationHost
{
    /// <summary>
    /// Fallbacks: main module file, then a fixed name under the base directory.
    /// </summary>
    public string CurrentExecutablePath =>
        Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule?.FileName
        ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaldeZo.Ui.exe");

    public void Shutdown() => Application.Current?.Shutdown();
}
