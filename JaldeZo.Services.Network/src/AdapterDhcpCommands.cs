/*
 * Builds netsh and ipconfig command lines that switch an adapter's IPv4 address and IPv4/IPv6 DNS
 * to DHCP or renew its lease. It runs a built command elevated through an IProcessRunner and folds
 * the result into a CommandOutcome.
 */
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

/// <summary>Comando de red resuelto, listo para el ejecutor.</summary>
internal sealed record NetworkCommand(string Label, string FileName, string Arguments);

/// <summary>Resultado uniforme de un paso de configuración de red.</summary>
internal sealed record CommandOutcome(bool Success, string Message);

/// <summary>
/// Construye y ejecuta los comandos de direccionamiento del adaptador <b>dado por el resolvedor</b>.
/// No adivina nada: si el nombre no es seguro, no se ejecuta.
/// </summary>
internal static class AdapterDhcpCommands
{
    /// <summary>
    /// The name goes inside double quotes; IsSafeName rejects quotes and a trailing backslash,
    /// which would otherwise end the quoted argument or escape its closing quote. The commands come
    /// back in order: address, then IPv4 DNS, then IPv6 DNS.
    /// </summary>
    public static IReadOnlyList<NetworkCommand> AutomaticAddressing(string adapterName)
    {
        if (!ActiveAdapterResolver.IsSafeName(adapterName))
        {
            throw new ArgumentException("Nombre de adaptador no seguro.", nameof(adapterName));
        }

        var quoted = "\"" + adapterName + "\"";
        return new NetworkCommand[]
        {
            new("IPv4 por DHCP", "netsh.exe", $"interface ipv4 set address name={quoted} source=dhcp"),
            new("DNS IPv4 automático", "netsh.exe", $"interface ipv4 set dnsservers name={quoted} source=dhcp"),
            new("DNS IPv6 automático", "netsh.exe", $"interface ipv6 set dnsservers name={quoted} source=dhcp")
        };
    }

    public static NetworkCommand RenewLease(string adapterName)
    {
        if (!ActiveAdapterResolver.IsSafeName(adapterName))
        {
            throw new ArgumentException("Nombre de adaptador no seguro.", nameof(adapterName));
        }

        return new NetworkCommand("Renovar concesión IP", "ipconfig.exe", $"/renew \"{adapterName}\"");
    }

    public static async Task<CommandOutcome> RunAsync(IProcessRunner runner, NetworkCommand command, CancellationToken cancellationToken)
    {
        // Uses a 30-second timeout and is always elevated; a timeout is reported without exit code
        // or output.
        var result = await runner.RunAsync(command.FileName, command.Arguments, TimeSpan.FromSeconds(30), requiresElevation: true, cancellationToken);
        if (result.IsSuccess)
        {
            return new CommandOutcome(true, command.Label + ": correcto.");
        }

        var detail = result.TimedOut ? "tiempo de espera agotado" : $"código {result.ExitCode}: {FirstNonEmpty(result.StandardError, result.StandardOutput)}";
        return new CommandOutcome(false, $"{command.Label} falló ({detail}).");
    }

    /// <summary>
    /// Whitespace-only stderr falls back to stdout; if both are empty the detail ends blank, e.g.
    /// "código 1: ".
    /// </summary>
    private static string FirstNonEmpty(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) ? a.Trim() : (b ?? string.Empty).Trim();
}
