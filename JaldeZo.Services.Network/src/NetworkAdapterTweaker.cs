/*
 * Drives the network optimisation by resolving a target adapter and then restoring DHCP, reporting
 * the tweak status, applying the gaming tweaks or rolling them back. Adapter lookup and
 * adapter-property work go through helpers that share one process runner. Registry writes go
 * through RegistryTweakApplier with the rollback journal, and restore reads the journal back by
 * the catalog origin tag. Apply needs both the registry accessor and the journal. Restore needs
 * only the journal. The report passes the registry accessor on even when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

public sealed class NetworkAdapterTweaker
{
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// Both are optional. If either is null, ApplyGamingTweaksAsync changes nothing, and without
    /// the journal RestoreDefaultTweaksAsync also refuses.
    /// </summary>
    private readonly IRegistryAccessor? _registry;
    private readonly IRollbackJournal? _journal;
    private readonly ActiveAdapterResolver _resolver;
    private readonly AdapterPropertyTweaks _adapterProperties;

    public NetworkAdapterTweaker(IProcessRunner processRunner, IRegistryAccessor? registryAccessor = null, IRollbackJournal? rollbackJournal = null)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _registry = registryAccessor;
        _journal = rollbackJournal;
        _resolver = new ActiveAdapterResolver(_processRunner);
        _adapterProperties = new AdapterPropertyTweaks(_processRunner);
    }

    /// <summary>
    /// Restaura la resolución automática de IP/subred/gateway y DNS y renueva la concesión DHCP.
    /// </summary>
    public async Task<NetworkDiagnosticResult> RestoreDefaultDhcpAsync(string? adapterName = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // Without a name only the active adapter is taken; a named adapter may be down.
        var resolution = await _resolver.ResolveAsync(adapterName, string.IsNullOrWhiteSpace(adapterName), cancellationToken);
        // No command has run at this point, so this failure result leaves the adapter untouched.
        if (resolution.Adapter is null)
        {
            return Result("Restaurar DHCP y Conexión Automática", false, resolution.Error ?? "Adaptador no encontrado.", "Indica un adaptador existente.");
        }

        var name = resolution.Adapter.Name;
        // The addressing commands come first and the lease renewal is appended last, so renewal
        // runs once the adapter is back on automatic addressing.
        var commands = AdapterDhcpCommands.AutomaticAddressing(name).ToList();
        commands.Add(AdapterDhcpCommands.RenewLease(name));

        var outcomes = new List<CommandOutcome>();
        // The commands run one at a time, and a failed outcome does not stop the loop. Every
        // message goes into the details, and the result passes only if all outcomes succeeded.
        foreach (var command in commands)
        {
            outcomes.Add(await AdapterDhcpCommands.RunAsync(_processRunner, command, cancellationToken));
        }

        var allSucceeded = outcomes.All(o => o.Success);
        var details = $"Adaptador '{name}': {string.Join(" ", outcomes.Select(o => o.Message))}";

        return Result(
            "Restaurar DHCP y Conexión Automática",
            allSucceeded,
            details,
            allSucceeded
                ? $"El adaptador '{name}' obtiene su IP y DNS automáticamente."
                : "Revisa los pasos fallidos; puede requerir privilegios de administrador.");
    }

    public async Task<NetworkOptimizationReport> GetOptimizationReportAsync(string? adapterName = null, CancellationToken cancellationToken = default)
    {
        // requireActive is false here, so the report can inspect an adapter that is down when it
        // is named.
        var resolution = await _resolver.ResolveAsync(adapterName, requireActive: false, cancellationToken);
        if (resolution.Adapter is null)
        {
            return new NetworkOptimizationReport
            {
                AdapterName = adapterName ?? "(ninguno)",
                Tweaks = Array.Empty<NetworkTweakItem>(),
                IsGamingOptimized = false,
                Summary = resolution.Error ?? "No se encontró el adaptador de red."
            };
        }

        var adapter = resolution.Adapter;
        var properties = await _adapterProperties.ReadAsync(adapter.Name, cancellationToken);
        var registry = GamingRegistryState.Read(_registry, adapter.InterfaceGuid);
        var tweaks = NetworkTweakReportBuilder.Build(properties, registry);

        // With no tweak items, All returns true, so IsGamingOptimized is then true as well.
        var allApplied = tweaks.All(t => t.IsApplied);
        var summary = allApplied
            ? $"Adaptador '{adapter.Name}' y pila TCP optimizados para juegos (baja latencia, sin ahorro de energía)."
            : $"Hay ajustes pendientes en '{adapter.Name}': funciones de ahorro de energía o valores de Windows que pueden añadir latencia.";

        return new NetworkOptimizationReport { AdapterName = adapter.Name, Tweaks = tweaks, IsGamingOptimized = allApplied, Summary = summary };
    }

    /// <summary>
    /// Desactiva el ahorro de energía, la EEE, la moderación de interrupciones y LSO del adaptador activo,
    /// y fija los valores TCP/IP y las tareas multimedia de baja latencia del catálogo gaming. Cada cambio
    /// queda registrado en el diario antes de ejecutarse; el informe final incluye la verificación posterior.
    /// </summary>
    public async Task<NetworkDiagnosticResult> ApplyGamingTweaksAsync(string? adapterName = null, CancellationToken cancellationToken = default)
    {
        // This is checked before the adapter lookup, so no value is written without a journal to
        // restore it from.
        if (_registry is null || _journal is null)
        {
            return Result("Optimización de Red Gaming & Baja Latencia", false, "No se aplicó ningún cambio: no se pudo preparar el registro de cambios necesario para restaurar.", "Reinicia JaldeZo como administrador e inténtalo de nuevo.");
        }

        // Unlike the report, apply demands an active adapter.
        var resolution = await _resolver.ResolveAsync(adapterName, requireActive: true, cancellationToken);
        if (resolution.Adapter is null)
        {
            return Result("Optimización de Red Gaming & Baja Latencia", false, resolution.Error ?? "Adaptador no encontrado.", "Se optimiza únicamente el adaptador activo.");
        }

        var adapter = resolution.Adapter;
        var failures = new List<string>();
        // A missing GUID replaces every registry tweak with one failure message, but the
        // adapter-property step below still runs.
        failures.AddRange(string.IsNullOrEmpty(adapter.InterfaceGuid)
            ? new[] { "No se pudo determinar el GUID de la interfaz del adaptador." }
            : await new RegistryTweakApplier(_registry, _journal).ApplyAsync(GamingRegistryCatalog.For(adapter.InterfaceGuid), cancellationToken));
        // Registry tweaks run before adapter properties, and failures from both are collected. Any
        // failure fails the whole call, while the changes already made stay journaled for restore.
        failures.AddRange(await _adapterProperties.DisableAsync(adapter.Name, _journal, cancellationToken));

        if (failures.Count > 0)
        {
            return Result("Optimización de Red Gaming & Baja Latencia", false, $"Optimización incompleta en '{adapter.Name}': {string.Join(" ", failures)}", "Los cambios aplicados quedan registrados y pueden revertirse con «Restaurar».");
        }

        return Result("Optimización de Red Gaming & Baja Latencia", true, $"Aplicado y verificado en '{adapter.Name}': ahorro de energía/EEE/LSO/moderación de interrupciones, ACK inmediato (TcpAckFrequency), política QoS, parámetros TCP/IP y prioridad multimedia.", "Los valores originales quedaron guardados; usa «Restaurar» para revertir.");
    }

    /// <summary>
    /// Revierte solo los cambios que la herramienta registró (ajustes de la tarjeta y valores de registro):
    /// los valores originales se recuperan del diario.
    /// Los ajustes hechos fuera de la herramienta no se tocan.
    /// </summary>
    public async Task<NetworkDiagnosticResult> RestoreDefaultTweaksAsync(string? adapterName = null, System.Threading.CancellationToken cancellationToken = default)
    {
        if (_journal is null)
        {
            return Result("Restaurar Configuración de Red Predeterminada", false, "No hay registro de cambios disponible: no se puede restaurar.", "Reinicia JaldeZo como administrador e inténtalo de nuevo.");
        }

        // Rollback selects entries by origin tag, not by adapter, so every network change recorded
        // under that tag is restored.
        var rollback = await _journal.RollbackOriginAsync(GamingRegistryCatalog.Origin, cancellationToken);
        // An empty rollback counts as success, because nothing recorded means nothing to restore.
        if (rollback.Count == 0)
        {
            return Result("Restaurar Configuración de Red Predeterminada", true, "No hay cambios de red registrados por la herramienta que restaurar.", "Los ajustes hechos fuera de JaldeZo no se modifican.");
        }

        var failures = rollback.Where(r => !r.Success).ToList();
        if (failures.Count == 0)
        {
            return Result("Restaurar Configuración de Red Predeterminada", true, $"Se restauraron {rollback.Count} valores a su estado original.", "Configuración de red devuelta a como estaba antes de optimizar.");
        }

        var detail = string.Join(" ", failures.Select(f => $"[{f.Entry.Name}: {f.Message}]"));
        // For example, 5 entries with 2 failures report "3 de 5" and list the two failed names
        // with their messages.
        return Result("Restaurar Configuración de Red Predeterminada", false, $"Se restauraron {rollback.Count - failures.Count} de {rollback.Count} valores; falló: {detail}", "Las entradas fallidas siguen en el journal para reintentar.");
    }

    /// <summary>
    /// Sets only the name, pass flag, details and recommendation.
    /// </summary>
    private static NetworkDiagnosticResult Result(string name, bool passed, string details, string recommendation) =>
        new() { TestName = name, Passed = passed, Details = details, Recommendation = recommendation };
}
