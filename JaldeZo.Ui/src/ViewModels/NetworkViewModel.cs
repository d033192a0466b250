/*
 * Drives the network tab through five guarded commands: diagnostics, DHCP restore, Pro-gated
 * gaming adapter tweaks, adapter factory restore and a netsh stack repair, all on
 * INetworkDiagnosticService. Each runs through RunExclusiveAsync with an error label, and two of
 * them also get a handler that shows an error dialog. Results land in TestResults, Tweaks and
 * StatusText, and every action that changes settings ends by reloading the tweak list, directly or
 * through a full diagnosis. Those actions first pass EnsureElevated, which can offer a restart as
 * Administrator and then aborts the run. ActivateAsync triggers the first diagnosis lazily, and
 * HasLoaded keeps later visits from repeating it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Licensing;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Platform;

namespace JaldeZo.Ui.ViewModels;

public sealed class NetworkViewModel : ViewModelBase, ITabViewModel
{
    private const string GamingFeatureName = "Optimización de Red de Ultra Baja Latencia";
    private const string RepairTitle = "Confirmar Reparación de Red";
    private const string RepairWarning = "¿Deseas restablecer la pila de red (Winsock, TCP/IP, DNS y auto-DHCP)?\n\nEsta reparación NO toca tu Firewall de Windows.\nSe recomienda reiniciar el equipo al finalizar.\n\n¿Continuar?";
    private const string FirewallTitle = "Restablecer Firewall (acción destructiva)";
    private const string FirewallWarning = "¿Quieres restablecer TAMBIÉN el Firewall de Windows?\n\nATENCIÓN: se ejecutará \"netsh advfirewall reset\", que BORRA todas las reglas personalizadas del Firewall (programas permitidos, puertos abiertos, reglas de juegos o de tu red) y no se puede deshacer.\n\nElige \"No\" para reparar la red conservando tus reglas.";
    private const string GamingAppliedMessage = "Se han aplicado las optimizaciones de baja latencia:\n\n   Ethernet Ecológico (Green Ethernet) y EEE: DESACTIVADOS (evita caídas de potencia).\n   Power Saving Mode y Gigabit Lite: DESACTIVADOS (máxima velocidad continua).\n   Moderación de Interrupciones: DESACTIVADA (procesamiento inmediato de paquetes).\n   Control de Flujo y LSO: DESACTIVADOS (elimina picos de ping y jitter).\n   Pila TCP y Prioridad Multimedia: Configurados en perfil Gaming competitivo.";

    private readonly INetworkDiagnosticService _network;
    private readonly IUserDialogs _dialogs;
    private readonly IProGate _pro;
    private readonly IElevationService? _elevation;
    /// <summary>
    /// Set only after RunDiagnosticsAsync returns. If the first diagnosis throws, it stays false
    /// and the next activation tries again.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// Both lists start as empty arrays, so bindings never see null before the first report.
    /// </summary>
    private IReadOnlyList<NetworkDiagnosticResult> _testResults = Array.Empty<NetworkDiagnosticResult>();
    private IReadOnlyList<NetworkTweakItem> _tweaks = Array.Empty<NetworkTweakItem>();

    public NetworkViewModel(INetworkDiagnosticService network, IUserDialogs dialogs, IProGate pro, IAppLogger logger, IElevationService? elevation = null) : base(logger)
    {
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _pro = pro ?? throw new ArgumentNullException(nameof(pro));
        // When no elevation service is given, EnsureElevated always passes and the permission
        // check is left to the backend.
        _elevation = elevation;
        StatusText = "Estado: Esperando acción...";

        // The Pro state can change at runtime, so both properties derived from it are re-raised on
        // every Changed event.
        _pro.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(GamingButtonText));
        };

        // Only the DHCP and gaming commands pass an error handler; the other three pass null.
        DiagnoseCommand = CreateGuardedCommand(ct => RunExclusiveAsync(DiagnoseAsync, "Error:", ct, null));
        RestoreDhcpCommand = CreateGuardedCommand(ct => RunExclusiveAsync(RestoreDhcpAsync, "Error al restaurar DHCP:", ct, ShowDhcpError));
        OptimizeGamingCommand = CreateGuardedCommand(ct => RunExclusiveAsync(OptimizeGamingAsync, "Error al aplicar ajustes gaming:", ct, ShowGamingError));
        RestoreDefaultsCommand = CreateGuardedCommand(ct => RunExclusiveAsync(RestoreDefaultsAsync, "Error al restaurar fábrica:", ct, null));
        RepairCommand = CreateGuardedCommand(ct => RunExclusiveAsync(RepairAsync, "Error al reparar:", ct, null));
    }

    public IAsyncRelayCommand DiagnoseCommand { get; }
    public IAsyncRelayCommand RestoreDhcpCommand { get; }
    public IAsyncRelayCommand OptimizeGamingCommand { get; }
    public IAsyncRelayCommand RestoreDefaultsCommand { get; }
    public IAsyncRelayCommand RepairCommand { get; }

    public IReadOnlyList<NetworkDiagnosticResult> TestResults
    {
        get => _testResults;
        private set => SetProperty(ref _testResults, value);
    }

    public IReadOnlyList<NetworkTweakItem> Tweaks
    {
        get => _tweaks;
        private set => SetProperty(ref _tweaks, value);
    }

    public bool HasLoaded
    {
        get => _hasLoaded;
        private set => SetProperty(ref _hasLoaded, value);
    }

    public bool IsPro => _pro.IsPro;

    /// <summary>
    /// Recomputed from the current Pro flag each time it is read, which is why the Changed handler
    /// re-raises it.
    /// </summary>
    public string GamingButtonText => ProLabel.Format("Desactivar Ethernet Ecológico y modo gaming", _pro.IsPro);

    /// <summary>
    /// Returns the diagnose command's task, so the caller can await the first load. When HasLoaded
    /// is true, nothing runs.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Hub: carga diferida. Primera visita → diagnostica sola; revisitar conserva el estado en memoria.
        return HasLoaded ? Task.CompletedTask : DiagnoseCommand.ExecuteAsync(null);
    }

    private async Task DiagnoseAsync(CancellationToken ct)
    {
        StatusText = "Ejecutando suite de diagnósticos de red...";
        var report = await _network.RunDiagnosticsAsync(ct);
        TestResults = report.DiagnosticResults;
        HasLoaded = true;
        // DNS time uses F1, so 12.34 ms renders as "DNS: 12.3ms".
        StatusText = $"Estado: {SpanishLabels.Network(report.OverallStatus)} | Internet: {SpanishLabels.Internet(report.InternetConnectivity)} | DNS: {report.DnsResolutionMs:F1}ms";
        // Runs after the status is final. LoadTweaksAsync logs any non-cancellation error and
        // keeps the previous Tweaks, so a failed tweak query never fails the diagnosis.
        await LoadTweaksAsync(ct);
    }

    private async Task LoadTweaksAsync(CancellationToken ct)
    {
        try
        {
            // Passes null as the first argument, like every adapter call in this class.
            // Cancellation still propagates because the filter excludes
            // OperationCanceledException.
            var tweaksReport = await _network.GetAdapterTweaksAsync(null, ct);
            Tweaks = tweaksReport.Tweaks;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Error controlado en LoadNetworkTweaksAsync", ex);
        }
    }

    // Guarda defensiva de UI: cambiar el DHCP o el adaptador requiere Administrador. El backend lo
    // comprueba igualmente; aquí se pide elevar antes de invocarlo para que falle con un mensaje
    // claro y guiado en lugar de un error genérico.
    private bool EnsureElevated(string reason)
    {
        // When the process is not elevated, the method returns false whether or not the user
        // accepts the restart, so the caller always stops this run.
        if (_elevation is null || _elevation.IsElevated) return true;
        StatusText = "Permisos insuficientes: esta operación de red requiere privilegios de Administrador.";
        if (_dialogs.Confirm("Elevación Requerida", reason + "\n\n¿Deseas reiniciar la aplicación como Administrador ahora?"))
        {
            _elevation.RestartAsAdmin();
        }

        return false;
    }

    private async Task RestoreDhcpAsync(CancellationToken ct)
    {
        if (!EnsureElevated("Restaurar la asignación automática DHCP del adaptador de red requiere permisos de Administrador.")) return;
        StatusText = "Reactivando asignación automática de IP (DHCP) y solicitando arrendamiento al router...";
        // After the info dialog, a full DiagnoseAsync runs and refreshes results, status and
        // tweaks, so the status set from this report is soon replaced.
        var report = await _network.RestoreDefaultDhcpAsync(null, ct);
        StatusText = report.Details;
        _dialogs.Info("DHCP y Conexión Automática Restaurados", report.Details + "\n\n" + report.Recommendation);
        await DiagnoseAsync(ct);
    }

    private void ShowDhcpError(Exception ex)
    {
        _dialogs.Error("Error de Red", "Error al restaurar DHCP: " + ex.Message);
    }

    private async Task OptimizeGamingAsync(CancellationToken ct)
    {
        // The Pro check comes before elevation, so a user without Pro is never asked to restart as
        // Administrator.
        if (!await _pro.EnsureProUnlockedAsync(GamingFeatureName, ct))
        {
            return;
        }

        // "Power Saving Mode" en el adaptador físico (energía orientada a S0) es un ajuste del
        // chipset que requiere privilegios; sin Administrador ese control concreto no se aplica y
        // el backend falla. Eleva antes de lanzarlo y que el mensaje sea accionable.
        if (!EnsureElevated("Aplicar ajustes de baja latencia sobre el adaptador de red requiere permisos de Administrador."))
        {
            return;
        }

        StatusText = "Desactivando modos ecológicos, Green Ethernet y optimizando búferes para juegos...";
        var report = await _network.ApplyGamingAdapterTweaksAsync(null, ct);
        // The status reads "TestName: Details" taken from the returned report.
        StatusText = report.TestName + ": " + report.Details;
        _dialogs.Info("Optimización de Red Aplicada", GamingAppliedMessage);
        // Only the tweaks reload here; TestResults from the last diagnosis stay unchanged.
        await LoadTweaksAsync(ct);
    }

    private void ShowGamingError(Exception ex)
    {
        _dialogs.Error("Error", "Error al optimizar red: " + ex.Message);
    }

    private async Task RestoreDefaultsAsync(CancellationToken ct)
    {
        if (!EnsureElevated("Restaurar los parámetros de fábrica del adaptador de red requiere permisos de Administrador.")) return;
        StatusText = "Restaurando parámetros de fábrica de los controladores de red...";
        var report = await _network.RestoreDefaultAdapterTweaksAsync(null, ct);
        StatusText = report.Details;
        _dialogs.Info("Valores Predeterminados Restaurados", "Se restablecieron los valores predeterminados de hardware de red y consumo de energía.");
        await LoadTweaksAsync(ct);
    }

    private async Task RepairAsync(CancellationToken ct)
    {
        if (!EnsureElevated("Reparar la pila de red (Winsock, TCP/IP y DNS) mediante netsh requiere permisos de Administrador.")) return;
        // Elevation is checked before either dialog. Declining this first dialog cancels the
        // repair; declining the firewall dialog still repairs, but with includeFirewallReset
        // false.
        if (!_dialogs.Confirm(RepairTitle, RepairWarning))
        {
            return;
        }

        // El reseteo del firewall va aparte: el usuario debe entenderlo y confirmarlo a propósito.
        var includeFirewallReset = _dialogs.Confirm(FirewallTitle, FirewallWarning);

        StatusText = "Aplicando reparación integral...";
        // The repair returns its own result list, which replaces TestResults directly without
        // running DiagnoseAsync.
        TestResults = await _network.RepairNetworkStackAsync(includeFirewallReset, ct);
        StatusText = includeFirewallReset
            ? "Reparación aplicada con éxito (incluye restablecimiento del Firewall). Se aconseja reiniciar."
            : "Reparación aplicada con éxito (Firewall intacto). Se aconseja reiniciar.";
        await LoadTweaksAsync(ct);
    }
}
