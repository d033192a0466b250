using System.Windows;

namespace JaldeZo.Ui.Platform;

/// <summary>
/// <see cref="IWindowActivationState"/> sobre <see cref="Application.Activated"/> y
/// <see cref="Application.Deactivated"/>. Sin aplicación en marcha se da por activa.
/// </summary>
public sealed class WpfWindowActivationState : IWindowActivationState
{
    private volatile bool _isActive = true;

    public WpfWindowActivationState()
    {
        var application = Application.Current;
        if (application is null)
        {
            return;
        }

        _isActive = application.MainWindow?.IsActive ?? true;
        application.Activated += (_, _) =>
        {
            _isActive = true;
            Activated?.Invoke();
        };
        application.Deactivated += (_, _) =>
        {
            _isActive = false;
            Deactivated?.Invoke();
        };
    }

    public bool IsActive => _isActive;

    public event Action? Activated;

    public event Action? Deactivated;
}
