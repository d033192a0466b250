using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using JaldeZo.Ui.Bootstrap;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Diagnostics.Crash;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace JaldeZo.Ui;

public partial class App : Application
{
    // El contenedor y el manejador se mantienen vivos durante toda la aplicación: OnStartup
    // registra el manejador y por eso el contenedor debe seguir construido hasta Dispose.
    private ServiceProvider? _services;
    /// <summary>
    /// Registers the three unhandled-exception paths; it must exist before the single-instance
    /// check so a failure there is still caught and logged.
    /// </summary>
    private GlobalExceptionHandler? _exceptionHandler;
    private IAppLogger? _logger;
    private MainWindow? _mainWindow;
    private SingleInstanceGuard? _singleInstance;
    private SessionMarker? _sessionMarker;
    private Heartbeat? _heartbeat;

    // Marca que el arranque lo pidió este mismo objeto mediante Run() o Run(Window).
    private bool _isHostedRun;

    /// <summary>
    /// OnExplicitShutdown keeps the process alive if a dialog or the main window closes; only an
    /// explicit Shutdown ends it.
    /// </summary>
    public App()
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>
    /// Si OnStartup llegó a arrancar la aplicación.
    /// </summary>
    internal static bool HasStarted { get; private set; }

    /// <summary>
    /// Si el proceso está apagando JaldeZo tras haber arrancado. Se activa en OnExit y se
    /// restablece en OnStartup igual que <see cref="HasStarted"/>.
    /// </summary>
    internal static bool IsShuttingDown { get; private set; }

    /// <summary>
    /// Hides the base Run (no new modifier) so a start through this object sets _isHostedRun before
    /// OnStartup runs.
    /// </summary>
    public int Run()
    {
        _isHostedRun = true;
        return base.Run();
    }

    public new int Run(Window window)
    {
        _isHostedRun = true;
        return base.Run(window);
    }

    /// <summary>
    /// Returns early when neither Run here was used nor the entry assembly is JaldeZo.Ui;
    /// then HasStarted stays false and no handler, guard or marker is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Si el arranque no lo pidió este Run y el ensamblado de entrada no es el de la
        // aplicación, no se arranca nada.
        if (!_isHostedRun
            && !string.Equals(Assembly.GetEntryAssembly()?.GetName().Name, "JaldeZo.Ui", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Both flags are static and reset on every real start, so IsShuttingDown only turns true
        // after OnStartup got this far.
        HasStarted = true;
        IsShuttingDown = false;

        // Set again because the constructor value could have been changed before Run.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        base.OnStartup(e);

        _logger = new FileAppLogger();

        // Applied before anything that might fail, right after the logger exists.
        ErrorModeGuard.Apply();

        var diagnosticsDirectory = DiagnosticsPaths.DefaultDirectory();
        _exceptionHandler = new GlobalExceptionHandler(
            _logger,
            new WpfUserDialogs(),
            // Misma carpeta que la bitácora.
            new Diagnostics.LastWillWriter(diagnosticsDirectory, ActionTrail.Shared));
        // Handlers are wired before the single-instance check so errors during that check also
        // reach the handler.
        RegisterGlobalHandlers(_exceptionHandler);

        // Una sola instancia: un segundo JaldeZo trabajaría sobre los mismos cambios que el
        // primero.
        _singleInstance = new SingleInstanceGuard(
            SingleInstanceGuard.ResolveName("Local\\JaldeZo.Ui.SingleInstance", Environment.GetEnvironmentVariable("WD_INSTANCE_SUFFIX")),
            TimeSpan.FromSeconds(3));
        // A second copy leaves before creating the session marker, so it never overwrites the
        // first copy's session record nor marks a clean exit.
        if (!_singleInstance.IsFirstInstance)
        {
            _logger.Info("Ya hay una instancia de JaldeZo abierta: se trae su ventana al frente y esta copia se cierra.");
            // Avisa a la abierta de que traiga su ventana al frente, y recién entonces esta copia
            // se cierra.
            _singleInstance.SignalExistingInstance();
            // _sessionMarker is still null here, so OnExit skips MarkCleanExit for this copy.
            Shutdown();
            return;
        }

        // Memoria medida por hitos, solo si se pidió. Se arranca antes de la ventana para que su
        // propio coste no cuente como perfil de arranque.
        MemoryProbe.StartIfRequested();

        // Runs only in the first instance, after the guard proved it is alone, so the session
        // marker and heartbeat files have a single writer.
        StartDiagnostics(diagnosticsDirectory);

        // The signal may arrive on a non-UI thread; BeginInvoke moves the window call to the
        // dispatcher. Null before the window exists, so early signals do nothing.
        _singleInstance.ActivationRequested += () => Dispatcher.BeginInvoke(() => _mainWindow?.BringToFront());

        // WPF da formato en en-US a fechas y números enlazados salvo que se fije el idioma: se usa
        // la cultura actual.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Un fallo al construir o mostrar la ventana se registra, se avisa al usuario y el
        // proceso se cierra con StartupGuard.FailureExitCode.
        StartupGuard.TryRun(ShowMainWindow, _logger, new WpfUserDialogs(), Shutdown);
    }

    /// <summary>
    /// Abre el expediente de la sesión, conecta el rastro de acciones, el volcado de
    /// desbordamiento de pila y el latido, y avisa si la sesión anterior no cerró en limpio.
    /// </summary>
    private void StartDiagnostics(string diagnosticsDirectory)
    {
        _sessionMarker = new SessionMarker(diagnosticsDirectory);
        // Begin reports how the previous session ended before this one starts writing its own
        // record.
        var previousSession = _sessionMarker.Begin();

        _logger?.Info($"Inicio de sesión {AppInfo.VersionText} (pid {Environment.ProcessId}). " +
                      $"Sesión anterior con cierre limpio: {!previousSession.EndedAbnormally}.");

        // El rastro de acciones se vuelca también a su propio archivo.
        ActionTrail.Shared.AttachLog(new ActionLogFile(diagnosticsDirectory, ActionLogFile.DefaultMaxBytes));

        // En Release el volcado está apagado; WD_CRASH_DUMP=1 lo reenciende.
        if (StackDumpMode.ShouldInstallNow())
        {
            var stackDumpInstalled = StackOverflowDumper.Install(diagnosticsDirectory, ActionTrail.Shared);
            _logger?.Info($"Volcado de desbordamiento de pila instalado: {stackDumpInstalled}.");
        }
        else
        {
            _logger?.Info("Volcado de desbordamiento de pila apagado (Release; actívelo con WD_CRASH_DUMP=1).");
        }

        // Started after the marker so the beat belongs to the session just begun.
        _heartbeat = new Heartbeat(diagnosticsDirectory, trail: ActionTrail.Shared);
        _heartbeat.Start();

        // The notice is queued at ApplicationIdle so it appears after the main window is shown,
        // not during startup.
        if (previousSession.EndedAbnormally)
        {
            // El aviso espera a que la aplicación quede ociosa.
            Dispatcher.BeginInvoke(
                () => PreviousSessionNotice.ShowIfNeeded(previousSession, diagnosticsDirectory, new WpfUserDialogs(), OpenInExplorer),
                DispatcherPriority.ApplicationIdle);
        }
    }

    // Abre el Explorador con el archivo seleccionado o la carpeta.
    private static void OpenInExplorer(string path)
    {
        // An existing file opens its folder with it selected; anything else is passed as a folder
        // path. Quotes keep paths with spaces intact.
        var target = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
        Process.Start(new ProcessStartInfo("explorer.exe", target) { UseShellExecute = true });
    }

    private void ShowMainWindow()
    {
        // The container is built here, inside StartupGuard, so a failure while resolving services
        // ends startup with the failure exit code instead of an unhandled error.
        // The container shares this logger, so one FileAppLogger writes the daily file.
        _services = AppBootstrapper.BuildServiceProvider(services => services.AddSingleton(_logger!));
        _mainWindow = new MainWindow(_services);
        MainWindow = _mainWindow;
        _mainWindow.Show();
        MemoryProbe.Mark("ventana-mostrada");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only marks shutdown for a process that really started; a skipped OnStartup leaves
        // IsShuttingDown false.
        if (HasStarted)
        {
            IsShuttingDown = true;
        }

        // No depender solo del cierre por botón/atajo: cualquier Shutdown directo pasa por aquí.
        try
        {
            // Falls back to the base MainWindow when the field was never set.
            var window = _mainWindow ?? base.MainWindow as MainWindow;
            window?.EnsureShutdownCleanup();
        }
        catch (Exception ex)
        {
            _logger?.Error("Error al ejecutar la limpieza de cierre en OnExit.", ex);
        }

        // Each step is isolated so a failure in one does not skip the clean-exit mark below.
        try
        {
            _services?.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.Error("Error al liberar el contenedor de servicios.", ex);
        }

        // The heartbeat stops before the clean exit is written, so no beat follows the mark.
        _heartbeat?.Dispose();

        // La única vía de cierre consciente: anota el cierre limpio de la sesión. Lo que lo
        // salte es inesperado por definición.
        if (_sessionMarker is not null)
        {
            _logger?.Info("Cierre limpio de la sesión.");
            _sessionMarker.MarkCleanExit();
        }

        // Released last so a new instance cannot start while this one is still writing its session
        // files.
        _singleInstance?.Dispose();

        base.OnExit(e);
    }

    /// <summary>
    /// Conecta los tres caminos de excepción no controlada al manejador: el del dispatcher de
    /// WPF, el del dominio de aplicación y el de tareas no observadas. Solo cableado, sin
    /// lógica: la lógica vive en el manejador.
    /// </summary>
    private void RegisterGlobalHandlers(GlobalExceptionHandler handler)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // Handled follows the handler's verdict; false lets WPF end the process.
            args.Handled = handler.HandleDispatcherException(args.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            handler.HandleDomainException(args.ExceptionObject, args.IsTerminating);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // SetObserved is handed over so the handler decides whether the task error escalates.
            handler.HandleUnobservedTaskException(args.Exception, args.SetObserved);
        };
    }

    // Botón de cierre de la plantilla de Toast (App.xaml): cierra la banda que lo contiene.
    private void ToastClose_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.TemplatedParent is Controls.Toast toast)
        {
            toast.IsOpen = false;
        }
    }
}
