/*
 * Runs a fixed sequence of network repair commands and returns one result per step. DNS flush, DNS
 * registration and Winsock reset run first, followed by an optional firewall reset. The active
 * adapter is then resolved, and its DHCP addressing and lease renewal are applied. A failed
 * outcome is recorded and does not stop the later steps.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

public sealed class NetworkStackRepair
{
    private readonly IProcessRunner _processRunner;
    private readonly ActiveAdapterResolver _resolver;

    public NetworkStackRepair(IProcessRunner processRunner)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _resolver = new ActiveAdapterResolver(_processRunner);
    }

    public async Task<IReadOnlyList<NetworkDiagnosticResult>> RepairAllAsync(
        bool includeFirewallReset = false,
        CancellationToken cancellationToken = default)
    {
        var results = new List<NetworkDiagnosticResult>();

        results.Add(await ExecuteStepAsync(
            "Flush DNS Cache",
            new NetworkCommand("Flush DNS", "ipconfig.exe", "/flushdns"),
            cancellationToken));

        results.Add(await ExecuteStepAsync(
            "Register DNS",
            new NetworkCommand("Register DNS", "ipconfig.exe", "/registerdns"),
            cancellationToken));

        // On success this step carries a note that a restart is needed to finish the Winsock
        // reset.
        results.Add(await ExecuteStepAsync(
            "Winsock Catalog Reset",
            new NetworkCommand("Winsock reset", "netsh.exe", "winsock reset"),
            cancellationToken,
            successNote: "Se requiere reiniciar el equipo para completar el restablecimiento de Winsock."));

        if (includeFirewallReset)
        {
            results.Add(await ExecuteStepAsync(
                "Firewall Defaults Reset",
                new NetworkCommand("Firewall reset", "netsh.exe", "advfirewall reset"),
                cancellationToken));
        }

        // Only an active adapter is accepted here. The adapter-independent steps above have
        // already run either way.
        var resolution = await _resolver.ResolveAsync(requestedName: null, requireActive: true, cancellationToken: cancellationToken);

        // Without an adapter, both adapter steps are still reported as failures, carrying the
        // resolver's error or a default message, so callers see the same step names.
        if (resolution.Adapter is null)
        {
            results.Add(Failed("DHCP & Auto-DNS Restored", resolution.Error ?? "Sin adaptador activo."));
            results.Add(Failed("Renew IP Lease", resolution.Error ?? "Sin adaptador activo."));
            return results;
        }

        results.Add(await ExecuteGroupAsync(
            "DHCP & Auto-DNS Restored",
            AdapterDhcpCommands.AutomaticAddressing(resolution.Adapter.Name),
            resolution.Adapter.Name,
            cancellationToken));

        results.Add(await ExecuteStepAsync(
            "Renew IP Lease",
            AdapterDhcpCommands.RenewLease(resolution.Adapter.Name),
            cancellationToken));

        return results;
    }

    /// <summary>
    /// Commands run in order, and all are attempted even after one fails. The step passes only if
    /// every outcome succeeded, so an empty command list counts as passed.
    /// </summary>
    private async Task<NetworkDiagnosticResult> ExecuteGroupAsync(
        string stepName,
        IReadOnlyList<NetworkCommand> commands,
        string adapterName,
        CancellationToken ct)
    {
        var outcomes = new List<CommandOutcome>();
        foreach (var command in commands)
        {
            outcomes.Add(await AdapterDhcpCommands.RunAsync(_processRunner, command, ct));
        }

        var overallSuccess = outcomes.All(o => o.Success);

        return new NetworkDiagnosticResult
        {
            TestName = stepName,
            Passed = overallSuccess,
            Details = $"Adaptador '{adapterName}': " + string.Join(" ", outcomes.Select(o => o.Message)),
            Recommendation = overallSuccess
                ? "Paso aplicado correctamente."
                : "Puede requerir privilegios de administrador.",
        };
    }

    /// <summary>
    /// Wraps the outcome of a single command. successNote replaces the default recommendation only
    /// on success, as with the Winsock restart notice.
    /// </summary>
    private async Task<NetworkDiagnosticResult> ExecuteStepAsync(
        string stepName,
        NetworkCommand command,
        CancellationToken ct,
        string? successNote = null)
    {
        var outcome = await AdapterDhcpCommands.RunAsync(_processRunner, command, ct);

        return new NetworkDiagnosticResult
        {
            TestName = stepName,
            Passed = outcome.Success,
            Details = outcome.Message,
            Recommendation = outcome.Success
                ? (successNote ?? "Paso aplicado correctamente.")
                : "Puede requerir privilegios de administrador.",
        };
    }

    /// <summary>
    /// Builds the result for a step that could not run because no adapter was available.
    /// </summary>
    private static NetworkDiagnosticResult Failed(string stepName, string reason) => new()
    {
        TestName = stepName,
        Passed = false,
        Details = reason,
        Recommendation = "Conecta un adaptador de red y vuelve a intentarlo.",
    };
}
