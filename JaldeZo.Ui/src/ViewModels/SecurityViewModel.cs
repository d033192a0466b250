/*
 * Backs a tab that audits running processes for anomalies and lets the user terminate a flagged
 * process or open its executable's location. A scan runs the auditor and the row conversion
 * together on a thread-pool thread, capturing each process's identity at that moment, then
 * publishes the rows and status on the UI thread. Terminating goes through a fixed chain:
 * critical-process classification, user confirmation, an extra confirmation for session
 * components, then a kill that needs the captured identity, followed by a new scan. Changing the
 * selection calls NotifyGuardedCommands, since both the kill and open-location commands depend on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

public sealed class SecurityViewModel : ViewModelBase, ITabViewModel
{
    private readonly ISecurityAuditorService _auditor;
    private readonly IProcessActions _actions;
    private readonly IUserDialogs _dialogs;

    private SecurityProcessViewModel? _selectedProcess;
    private bool _hasLoaded;

    public SecurityViewModel(ISecurityAuditorService auditor, IProcessActions actions, IUserDialogs dialogs, IAppLogger logger, IUiDispatcher? ui = null) : base(logger, ui)
    {
        _auditor = auditor ?? throw new ArgumentNullException(nameof(auditor));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));

        StatusText = "Haz clic en Escanear para auditar anomalías...";

        // Unlike the kill path, the scan passes no exception callback to RunExclusiveAsync.
        ScanCommand = CreateGuardedCommand(ct => RunExclusiveAsync(ScanAsync, "Error:", ct));

        // Kill needs a selection and no running operation. Open-location also needs a non-empty
        // executable path. Both are handed to TrackCommand like the guarded commands.
        var killCommand = new RelayCommand(Kill, () => SelectedProcess is not null && IsNotExecuting);
        var openLocationCommand = new RelayCommand(OpenLocation, () => !string.IsNullOrEmpty(SelectedProcess?.ExecutablePath) && IsNotExecuting);
        KillCommand = killCommand;
        OpenLocationCommand = openLocationCommand;
        TrackCommand(killCommand);
        TrackCommand(openLocationCommand);
    }

    public IAsyncRelayCommand ScanCommand { get; }
    public IRelayCommand KillCommand { get; }
    public IRelayCommand OpenLocationCommand { get; }

    private IReadOnlyList<SecurityProcessViewModel> _processes = Array.Empty<SecurityProcessViewModel>();
    public IReadOnlyList<SecurityProcessViewModel> Processes
    {
        get => _processes;
        private set => SetProperty(ref _processes, value);
    }

    public SecurityProcessViewModel? SelectedProcess
    {
        get => _selectedProcess;
        set
        {
            if (SetProperty(ref _selectedProcess, value))
            {
                NotifyGuardedCommands();
            }
        }
    }

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    /// <summary>
    /// Scans only while HasLoaded is false. HasLoaded is set only when a scan finishes, so a failed
    /// first scan makes the next activation try again.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        if (HasLoaded)
        {
            return Task.CompletedTask;
        }

        return RunExclusiveAsync(ScanAsync, "Error:", cancellationToken);
    }

    /// <summary>
    /// Sets the busy status on the UI thread, audits and builds rows off it, then publishes on the
    /// UI thread. Every await uses ConfigureAwait(false) because all property writes go through
    /// DispatchToUiAsync.
    /// </summary>
    private async Task ScanAsync(CancellationToken ct)
    {
        await DispatchToUiAsync(() => StatusText = "Escaneando procesos activos y calculando anomalías...", ct).ConfigureAwait(false);

        // La auditoría y la conversión a filas (que captura la identidad de cada
        // proceso) van en el mismo Task.Run, fuera del hilo de la interfaz.
        List<SecurityProcessViewModel> rows = await Task.Run(async () =>
        {
            IReadOnlyList<ProcessAuditInfo> audit = await _auditor.GetSuspiciousProcessesAsync(ct).ConfigureAwait(false);
            // One identity lookup per audited process. A null identity makes TerminateAndRescan
            // refuse that row later.
            return audit.Select(p => ToRow(p, CaptureIdentity(p))).ToList();
        }, ct).ConfigureAwait(false);

        await DispatchToUiAsync(() =>
        {
            Processes = rows;
            StatusText = rows.Count == 0
                ? "No se detectaron anomalías en los procesos en ejecución."
                : $"Se detectaron {rows.Count} procesos sospechosos.";
            HasLoaded = true;
        }, ct).ConfigureAwait(false);
    }

    // Conserva la identidad (PID + marca de creación) del proceso que el escaneo vio,
    // para que al terminarlo se compruebe que sigue siendo el mismo antes de matarlo.
    private JaldeZo.Ui.Platform.ProcessIdentity? CaptureIdentity(ProcessAuditInfo p)
    {
        JaldeZo.Ui.Platform.ProcessIdentity? identity = _actions.TryGetIdentity(p.ProcessId);

        // Si el informe trae ruta y el proceso que tiene ese PID *ahora* no la
        // comparte, el PID ha pasado a otro ejecutable entre el escaneo y esta
        // captura: se descarta. Sin ruta en el informe no hay con qué contrastar y
        // se conserva lo capturado.
        bool hasPath = !string.IsNullOrWhiteSpace(p.ExecutablePath);
        // Example: a reported path C:\App\x.exe and a current path c:\app\X.EXE match under
        // OrdinalIgnoreCase, so the identity is kept, while a different file gives null.
        if (identity is null || (hasPath &&
            !string.Equals(identity.ExecutablePath, p.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return identity;
    }

    /// <summary>
    /// Flattens the audit record into display values. ThreatLevel keeps the enum name so
    /// BuildKillConfirmation can parse it back when the formatted text is blank, and an empty
    /// anomaly list joins to an empty string.
    /// </summary>
    private static SecurityProcessViewModel ToRow(ProcessAuditInfo p, JaldeZo.Ui.Platform.ProcessIdentity? identity)
        => new()
        {
            ProcessId = p.ProcessId,
            ProcessName = p.ProcessName,
            ThreatLevel = p.ThreatLevel.ToString(),
            ThreatLevelFormatted = p.ThreatLevelFormatted,
            ThreatSeverity = StatusSeverityMap.From(p.ThreatLevel),
            SignatureText = DescribeSignature(p),
            AnomaliesText = string.Join("; ", p.Anomalies),
            ExecutablePath = p.ExecutablePath,
            Identity = identity
        };

    private static string DescribeSignature(ProcessAuditInfo p)
    {
        if (!p.HasValidSignature)
        {
            return "Sin firma digital válida";
        }

        // The publisher takes precedence over the certificate subject; if both are blank, the
        // valid signature is still reported without a name.
        string? publisher = p.Publisher ?? p.CertificateSubject;
        return string.IsNullOrWhiteSpace(publisher) ? "Firmado (firma válida)" : "Firmado por " + publisher;
    }

    /// <summary>
    /// Order matters: a Protected process is refused before any prompt, then the general
    /// confirmation is asked, then a SessionComponent needs a second yes, and only then does
    /// TerminateAndRescan run. Classify also receives this app's own PID and the Windows directory.
    /// </summary>
    private void Kill()
    {
        SecurityProcessViewModel? target = SelectedProcess;
        if (target is null)
        {
            return;
        }

        ProcessKillRisk risk = CriticalProcessGuard.Classify(target.ProcessId, target.ProcessName, target.ExecutablePath,
            Environment.ProcessId, WindowsDirectory());
        if (risk == ProcessKillRisk.Protected)
        {
            _dialogs.Warning("Proceso protegido",
                $"{target.ProcessName} (PID {target.ProcessId}) es un proceso crítico del sistema o de JaldeZo.\n\n" +
                "Terminarlo podría bloquear o reiniciar Windows, por lo que no se ha finalizado.");
            return;
        }

        if (!_dialogs.Confirm("Confirmar terminación de proceso", BuildKillConfirmation(target)))
        {
            return;
        }

        // Un componente de sesión pide una segunda confirmación; no se trata como
        // proceso protegido.
        if (risk == ProcessKillRisk.SessionComponent &&
            !_dialogs.Confirm("Advertencia: componente de Windows", BuildSessionComponentWarning(target)))
        {
            return;
        }

        TerminateAndRescan(target);
    }

    // Aviso reforzado para un componente de Windows de sesión (escritorio, entrada
    // de texto, consola, audio, tienda). Comunica el coste real de terminarlo sin
    // presentarlo como imposible.
    private static string BuildSessionComponentWarning(SecurityProcessViewModel target)
        => target.ProcessName +
           " es un componente de Windows de tu sesión (escritorio, entrada de texto, consola, audio o aplicaciones de la Tienda).\n\n" +
           "Terminarlo puede cerrar ventanas, dejar la barra de tareas o el audio sin respuesta durante unos segundos y hacer perder el trabajo no guardado de otras aplicaciones. Windows suele volver a iniciarlo automáticamente.\n\n" +
           "Termínalo solo si estás seguro de que no es el auténtico. ¿Continuar?";

    private static string WindowsDirectory()
        => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Fills blanks: a missing path shows a placeholder. A blank formatted threat falls back to
    /// SpanishLabels for the parsed enum name, or to the raw text when it does not parse. A blank
    /// anomaly list shows "ninguna".
    /// </summary>
    private static string BuildKillConfirmation(SecurityProcessViewModel target)
    {
        string path = string.IsNullOrWhiteSpace(target.ExecutablePath) ? "(no disponible)" : target.ExecutablePath!;
        string threat = string.IsNullOrWhiteSpace(target.ThreatLevelFormatted)
            ? Enum.TryParse<ProcessThreatLevel>(target.ThreatLevel, out ProcessThreatLevel parsed) ? SpanishLabels.Threat(parsed) : target.ThreatLevel
            : target.ThreatLevelFormatted;
        string anomalies = string.IsNullOrWhiteSpace(target.AnomaliesText) ? "ninguna" : target.AnomaliesText;

        return string.Concat("¿Seguro que deseas terminar este proceso? Se perderán los datos no guardados.\n\n",
            "  Proceso: ", target.ProcessName, "\n",
            $"  PID: {target.ProcessId}\n",
            "  Ruta: ", path, "\n",
            "  Firma: ", target.SignatureText, "\n",
            "  Nivel de amenaza: ", threat, "\n",
            "  Anomalías: ", anomalies);
    }

    /// <summary>
    /// Refuses when the scan captured no identity, so KillIfUnchanged is never called without one.
    /// An exception from it is logged and shown, with no rescan. Otherwise the outcome is reported
    /// and ScanCommand runs a new scan.
    /// </summary>
    private void TerminateAndRescan(SecurityProcessViewModel target)
    {
        if (target.Identity is null)
        {
            _dialogs.Warning("Proceso no verificable",
                $"No se pudo comprobar la identidad de {target.ProcessName} (PID {target.ProcessId}) durante el escaneo, así que no se ha terminado.\n\n" +
                "Vuelve a escanear e inténtalo de nuevo.");
            return;
        }

        ProcessKillOutcome outcome;
        try
        {
            outcome = _actions.KillIfUnchanged(target.Identity);
        }
        catch (Exception ex)
        {
            Logger.Warn($"No se pudo terminar el proceso {target.ProcessId}", ex);
            _dialogs.Error("Acceso Denegado", "No se pudo terminar el proceso: " + ex.Message);
            return;
        }

        ReportKillOutcome(target, outcome);
        ScanCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Every outcome other than Killed and Unverifiable falls to the default branch, which is
    /// reported as a stale list: the process has exited or its PID now belongs to another process.
    /// </summary>
    private void ReportKillOutcome(SecurityProcessViewModel target, ProcessKillOutcome outcome)
    {
        switch (outcome)
        {
            case ProcessKillOutcome.Killed:
                _dialogs.Info("Proceso Terminado", $"Proceso {target.ProcessName} (PID {target.ProcessId}) terminado exitosamente.");
                break;
            case ProcessKillOutcome.Unverifiable:
                _dialogs.Warning("Proceso no verificable",
                    $"No se pudo verificar que el PID {target.ProcessId} siga siendo {target.ProcessName}; no se ha terminado ningún proceso.");
                break;
            default:
                _dialogs.Warning("Lista desactualizada",
                    $"{target.ProcessName} (PID {target.ProcessId}) ya no está en ejecución o ese PID pertenece ahora a otro proceso.\n\n" +
                    "No se ha terminado nada. La lista está desactualizada: se volverá a escanear.");
                break;
        }
    }

    /// <summary>
    /// Returns quietly without a selection or path. A failure to reveal the file is logged and
    /// shown as a warning.
    /// </summary>
    private void OpenLocation()
    {
        string? target = SelectedProcess?.ExecutablePath;
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        try
        {
            _actions.RevealInExplorer(target);
        }
        catch (Exception ex)
        {
            Logger.Warn($"No se pudo abrir la ubicación {target}", ex);
            _dialogs.Warning("Ubicación", "Error al abrir ubicación: " + ex.Message);
        }
    }
}
