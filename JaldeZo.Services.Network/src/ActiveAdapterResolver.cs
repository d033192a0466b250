/*
 * Lists the system's network adapters with a PowerShell script, parses the JSON into
 * ResolvedAdapter records and picks one, either by requested name or as the first adapter that is
 * Up with a default route. ResolveAsync screens the name and calls ListAsync, which maps each
 * element through Parse. It then picks a candidate and passes it to Validate, whose
 * AdapterResolution holds either the adapter or an error message. Nothing here changes system
 * state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Network;

/// <summary>Un adaptador de red tal como lo ve el sistema (GUID real incluido).</summary>
internal sealed record ResolvedAdapter(string Name, string InterfaceGuid, string Status, bool HasDefaultRoute)
{
    /// <summary><c>True</c> si está activo de verdad: <c>Up</c> con ruta predeterminada.</summary>
    public bool IsActive => string.Equals(Status, "Up", StringComparison.OrdinalIgnoreCase) && HasDefaultRoute;
}

/// <summary>Resultado de resolver el adaptador objetivo.</summary>
internal sealed record AdapterResolution(ResolvedAdapter? Adapter, string? Error);

/// <summary>
/// Resuelve el adaptador real del sistema. <b>Nunca</b> modifica nada y
/// <b> NUNCA</b> da por hecho que existe.
/// </summary>
internal sealed class ActiveAdapterResolver
{
    private const string ListScript = """
        $ErrorActionPreference = 'Stop'
        $routes = @(Get-NetRoute -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue)
        $list = @(foreach ($a in @(Get-NetAdapter -ErrorAction SilentlyContinue)) {
            [PSCustomObject]@{ Name = [string]$a.Name; Guid = [string]$a.InterfaceGuid; Status = [string]$a.Status; HasDefaultRoute = [bool]($routes | Where-Object { $_.InterfaceIndex -eq $a.ifIndex }) }
        })
        ConvertTo-Json -InputObject $list -Compress
        """;

    /// <summary>
    /// Accepts only a braced 8-4-4-4-12 hex GUID; Parse adds the braces before testing.
    /// </summary>
    private static readonly Regex GuidPattern = new(
        @"^\{[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IProcessRunner _processRunner;

    public ActiveAdapterResolver(IProcessRunner processRunner)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        _processRunner = processRunner;
    }

    /// <summary>¿Es un nombre seguro para acabar en un comando, un script o una clave de registro?</summary>
    public static bool IsSafeName(string? name)
        => !string.IsNullOrWhiteSpace(name)
        && name.Length <= 256
        && !name.Any(c => char.IsControl(c) || c == '"')
        && !name.EndsWith('\\');

    /// <summary>
    /// Whitespace-only names count as no request. With a name, the first case-insensitive match is
    /// taken in any state, and Validate then applies requireActive; without one, the pick falls
    /// back as the inline comment says.
    /// </summary>
    public async Task<AdapterResolution> ResolveAsync(string? requestedName, bool requireActive, CancellationToken cancellationToken)
    {
        var hasRequest = !string.IsNullOrWhiteSpace(requestedName);
        if (hasRequest && !IsSafeName(requestedName))
        {
            return new AdapterResolution(null, "El nombre de adaptador contiene caracteres no permitidos.");
        }

        var adapters = await ListAsync(cancellationToken);
        // Null means the script failed, printed nothing or printed invalid JSON; an empty list
        // instead ends as a not-found error in Validate.
        if (adapters is null)
        {
            return new AdapterResolution(null, "No se pudo enumerar los adaptadores de red del sistema.");
        }

        ResolvedAdapter? candidate;
        if (hasRequest)
        {
            candidate = adapters.FirstOrDefault(a => string.Equals(a.Name, requestedName, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Sin nombre: el principal activo. Si no hay ninguno activo y no se exige, se acepta cualquier Up.
            candidate = adapters.FirstOrDefault(a => a.IsActive)
                ?? (requireActive ? null : adapters.FirstOrDefault(a => string.Equals(a.Status, "Up", StringComparison.OrdinalIgnoreCase)));
        }

        return Validate(candidate, requestedName, hasRequest, requireActive);
    }

    /// <summary>
    /// Checks run in order: missing candidate, then the name the system reported, then activity.
    /// For example, a requested adapter with Status "Disconnected" and requireActive true yields
    /// the not-active message showing that status.
    /// </summary>
    private static AdapterResolution Validate(ResolvedAdapter? adapter, string? requested, bool hasRequest, bool requireActive)
    {
        if (adapter is null)
        {
            return hasRequest
                ? new AdapterResolution(null, $"El adaptador '{requested}' no existe en este equipo.")
                : new AdapterResolution(null, "No hay ningún adaptador de red activo (Up con ruta predeterminada).");
        }

        // The unrequested path picks a system name that never went through the request check, and
        // AdapterDhcpCommands throws on names IsSafeName rejects, so such adapters are refused
        // here.
        if (!IsSafeName(adapter.Name))
        {
            return new AdapterResolution(null, "El nombre real del adaptador contiene caracteres no soportados.");
        }

        if (requireActive && !adapter.IsActive)
        {
            return new AdapterResolution(null, $"El adaptador '{adapter.Name}' no está activo (estado {adapter.Status}, ruta predeterminada: {(adapter.HasDefaultRoute ? "sí" : "no")}). No se modificará.");
        }

        return new AdapterResolution(adapter, null);
    }

    private async Task<IReadOnlyList<ResolvedAdapter>?> ListAsync(CancellationToken cancellationToken)
    {
        // Runs with a 20-second timeout and no elevation flag; a failed run or blank output
        // reaches ResolveAsync as null.
        var result = await _processRunner.RunPowerShellAsync(ListScript, TimeSpan.FromSeconds(20), cancellationToken: cancellationToken);
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(result.StandardOutput.Trim());
            // A lone JSON object is treated as a one-element list; the final list is built before
            // the document is disposed.
            var elements = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().ToList()
                : [document.RootElement.Clone()];

            return elements.Select(Parse).Where(a => a is not null).Select(a => a!).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static ResolvedAdapter? Parse(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("Name", out var nameElement)
            || string.IsNullOrEmpty(nameElement.GetString()))
        {
            return null;
        }

        // A GUID without braces, such as abcdef01-2345-6789-abcd-ef0123456789, gets them added
        // and, once it matches GuidPattern, is stored uppercased; a missing or malformed GUID
        // becomes an empty string.
        var guid = (element.TryGetProperty("Guid", out var g) ? g.GetString() : null) ?? string.Empty;
        if (!guid.StartsWith('{') && guid.Length > 0)
        {
            guid = "{" + guid + "}";
        }

        // A missing Status becomes "Unknown", which never counts as Up; HasDefaultRoute is true
        // only for a JSON true.
        var status = (element.TryGetProperty("Status", out var s) ? s.GetString() : null) ?? "Unknown";
        var hasRoute = element.TryGetProperty("HasDefaultRoute", out var r) && r.ValueKind == JsonValueKind.True;

        return new ResolvedAdapter(nameElement.GetString()!, GuidPattern.IsMatch(guid) ? guid.ToUpperInvariant() : string.Empty, status, hasRoute);
    }
}
