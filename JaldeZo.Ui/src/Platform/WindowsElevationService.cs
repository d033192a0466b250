using System.ComponentModel;
using System.Diagnostics;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// Elevación en Windows: la pertenencia del token al grupo de administradores y el reinicio con
/// el verbo <c>runas</c> (UAC). La copia nueva espera a que esta libere la instancia única.
/// </summary>
public sealed class WindowsElevationService : IElevationService
{
    private const int ErrorCancelled = 1223;

    private readonly IApplicationHost _host;
    private readonly IAppLogger _logger;

    public WindowsElevationService(IApplicationHost host, IAppLogger logger)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A process cannot change its own elevation, so it is read once.
        IsElevated = SpanishLabels.DetectElevation();
    }

    public bool IsElevated { get; }

    public void RestartAsAdmin()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_host.CurrentExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
            })?.Dispose();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // The user said no at the UAC prompt: this copy keeps running.
            _logger.Info("Reinicio como administrador cancelado por el usuario.");
            return;
        }

        _logger.Info("Reiniciando como administrador.");
        _host.Shutdown();
    }
}
