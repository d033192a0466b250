using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Navigation;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Updates;
using JaldeZo.Ui.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Ui;

/// <summary>
/// Ventana principal: la shell (panel lateral, paleta de comandos y contenido de la sección),
/// la ventana de actualización, la activación de la licencia, el icono de la bandeja y el cierre
/// ordenado de lo que la ventana arranca.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Periodo del sondeo de sensores mientras la pestaña Hardware está abierta.</summary>
    private static readonly TimeSpan SensorPollInterval = TimeSpan.FromSeconds(3);

    private readonly ShellViewModel _shell;
    private readonly ProGate _pro;
    private readonly IAppLicenseService _licenses;
    private readonly PowerViewModel _power;
    private readonly PeripheralsViewModel _peripherals;
    private readonly HardwareViewModel _hardware;
    private readonly IAppLogger _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CooperativeTaskTracker _tasks = new();
    private readonly DispatcherTimer _sensorPoll;
    private readonly ShutdownCoordinator _shutdown;
    private readonly TrayActionQueue _trayQueue;
    private readonly TrayIconHost _tray;
    private bool _exiting;

    public MainWindow(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        InitializeComponent();

        _logger = services.GetRequiredService<IAppLogger>();
        _shell = services.GetRequiredService<ShellViewModel>();
        _pro = services.GetRequiredService<ProGate>();
        _licenses = services.GetRequiredService<IAppLicenseService>();
        _power = services.GetRequiredService<PowerViewModel>();
        _peripherals = services.GetRequiredService<PeripheralsViewModel>();
        _hardware = services.GetRequiredService<HardwareViewModel>();
        DataContext = _shell;

        // The update modal and the licence window are owned by this window.
        var updates = services.GetRequiredService<UpdateFlowCoordinator>();
        var dialogs = services.GetRequiredService<IUserDialogs>();
        _shell.UpdateModalPresenter = result =>
            new UpdateModalWindow(updates, result, dialogs) { Owner = this }.ShowDialog();
        _pro.ActivationPrompt = () =>
            new LicenseActivationWindow(_licenses, dialogs) { Owner = this }.ShowDialog() == true;
        // A completed activation reloads the open section with what was unlocked.
        _pro.ActivationCompleted += (_, _) => Track(ReloadCurrentSectionAsync());

        _peripherals.WindowHandleProvider = () => new WindowInteropHelper(this).Handle;
        _shell.PropertyChanged += OnShellPropertyChanged;

        _sensorPoll = new DispatcherTimer { Interval = SensorPollInterval };
        _sensorPoll.Tick += (_, _) => Track(_hardware.RefreshSensorsAsync(_lifetime.Token));

        _trayQueue = new TrayActionQueue(_power, services.GetRequiredService<IUiDispatcher>(), ShowBalloon, _logger);
        _tray = new TrayIconHost(_logger, new TrayMenuActions(
            EcoMode: () => _trayQueue.EnqueueOrExecute("Modo Eco / Reuniones", _power.ApplyEcoModeCommand),
            BalancedMode: () => _trayQueue.EnqueueOrExecute("Modo Equilibrado", _power.ApplyBalancedModeCommand),
            GamerMode: () => _trayQueue.EnqueueOrExecute("Modo gamer", _power.ApplyGamerModeCommand),
            ToggleEngine: () => _trayQueue.EnqueueOrExecute("Prioridad Dinámica", _power.ToggleEngineCommand),
            Open: BringToFront,
            Exit: ExitFromTray));
        _power.BalloonRequested += ShowBalloon;

        // Steps run in this order once, whichever way the application ends.
        _shutdown = new ShutdownCoordinator(_logger,
        [
            new ShutdownStep("Detener sondeos", () =>
            {
                _sensorPoll.Stop();
                _lifetime.Cancel();
            }),
            new ShutdownStep("Detener motor de prioridad", () =>
            {
                _power.StopEngine();
                _power.FlushLog();
            }),
            new ShutdownStep("Detener monitores de periféricos", () => Track(_peripherals.StopMonitorsAsync())),
            new ShutdownStep("Cerrar bandeja", () =>
            {
                _power.BalloonRequested -= ShowBalloon;
                _trayQueue.Dispose();
                _tray.Dispose();
            }),
            new ShutdownStep("Liberar shell", () =>
            {
                _shell.PropertyChanged -= OnShellPropertyChanged;
                _shell.Dispose();
            }),
            new ShutdownStep("Liberar cancelación", () => _tasks.DisposeWhenCompleted(_lifetime)),
        ]);

        Loaded += (_, _) => Track(StartAsync(_lifetime.Token));
        Closing += OnClosing;
        Closed += (_, _) => Application.Current?.Shutdown();
    }

    /// <summary>Muestra la ventana y la trae al frente (segunda instancia, bandeja).</summary>
    public void BringToFront()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Toggling Topmost raises the window above others even when Windows refuses to focus it.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>Cierre ordenado de lo que la ventana arrancó; solo se ejecuta una vez.</summary>
    public void EnsureShutdownCleanup() => _shutdown.Run();

    // Pro state from the stored licence, the first section and the priority engine.
    private async Task StartAsync(CancellationToken ct)
    {
        try
        {
            _pro.SetPro(await _licenses.IsFeatureUnlockedAsync(ProFeature.Pro, ct).ConfigureAwait(true));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error("No se pudo leer el estado de la licencia al arrancar.", ex);
        }

        await _shell.Navigation.NavigateByIdAsync(NavigationCatalog.StartItemId, ct).ConfigureAwait(true);
        await _power.InitializeEngineAsync(ct).ConfigureAwait(true);
    }

    private Task ReloadCurrentSectionAsync() =>
        _shell.Navigation.Current is { } item
            ? _shell.Navigation.NavigateAsync(item, _lifetime.Token)
            : Task.CompletedTask;

    // Tracked so shutdown waits for in-flight work before disposing the lifetime token; failures
    // are logged instead of going unobserved.
    private void Track(Task task) =>
        _tasks.Track(task.ContinueWith(
            t => _logger.Warn("Error controlado en una tarea de la ventana principal.", t.Exception?.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default));

    private void ShowBalloon(string title, string text) => _tray.ShowBalloon(3000, title, text);

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Current))
        {
            // Sensors are polled only while their tab is on screen.
            if (_shell.Current?.ViewModelType == typeof(HardwareViewModel))
            {
                _sensorPoll.Start();
            }
            else
            {
                _sensorPoll.Stop();
            }
        }
        else if (e.PropertyName == nameof(ShellViewModel.IsCommandPaletteOpen) && _shell.IsCommandPaletteOpen)
        {
            Dispatcher.BeginInvoke(() => PaletteQuery.Focus(), DispatcherPriority.Input);
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // With "minimize to tray" on, closing hides the window; the tray's Exit really closes it.
        if (!_exiting && _power.MinimizeToTray)
        {
            // During Application.Shutdown the cancel is ignored and the window closes anyway.
            e.Cancel = true;
            Hide();
            return;
        }

        _exiting = true;
    }

    private void ExitFromTray()
    {
        _exiting = true;
        Close();
    }

    private async void BtnLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _pro.RequestActivationAsync(_lifetime.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Error("Error al abrir la activación de la licencia.", ex);
        }
    }

    // The rail item's icon comes from its Icon.* resource key.
    private void NavIcon_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Path path && path.Tag is string key)
        {
            path.Data = TryFindResource(key) as Geometry;
        }
    }

    private async void PaletteQuery_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                _shell.MovePaletteSelection(1);
                break;
            case Key.Up:
                _shell.MovePaletteSelection(-1);
                break;
            case Key.Escape:
                _shell.CloseCommandPaletteCommand.Execute(null);
                break;
            case Key.Enter:
                e.Handled = true;
                await _shell.ExecuteSelectedPaletteResultAsync().ConfigureAwait(true);
                return;
            default:
                return;
        }

        e.Handled = true;
    }

    private async void PaletteResults_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        await _shell.ExecuteSelectedPaletteResultAsync().ConfigureAwait(true);

    private void PaletteBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _shell.CloseCommandPaletteCommand.Execute(null);

    // Clicks inside the palette box must not reach the backdrop, which closes it.
    private void PaletteBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
