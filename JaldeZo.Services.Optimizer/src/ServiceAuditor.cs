using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Lista los servicios de Windows (Win32_Service vía PowerShell) y los califica con la base de
/// conocimiento; un binario fuera de las carpetas del sistema o una cuenta rara lo hace sospechoso.
/// </summary>
public sealed class ServiceAuditor : IServiceAuditor
{
    private const string Script =
        "Get-CimInstance Win32_Service | Select-Object Name,DisplayName,State,StartMode,Description,PathName,StartName,ProcessId | ConvertTo-Json -Compress";

    private static readonly string[] TrustedAccounts =
        ["LocalSystem", @"NT AUTHORITY\LocalService", @"NT AUTHORITY\NetworkService", @"NT AUTHORITY\SYSTEM"];

    private readonly IProcessRunner _runner;
    private readonly IServiceKnowledgeBase _knowledge;

    public ServiceAuditor(IProcessRunner runner, IServiceKnowledgeBase knowledge)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WindowsServiceInfo>> AuditServicesAsync(CancellationToken cancellationToken = default)
    {
        var result = await _runner.RunPowerShellAsync(Script, TimeSpan.FromSeconds(60), cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException($"No se pudieron listar los servicios (código {result.ExitCode}).");
        }

        return ParseServicesJson(result.StandardOutput);
    }

    /// <inheritdoc />
    public ServiceRiskLevel CalculateRiskLevel(string serviceName, string? binaryPath = null, string? accountName = null)
    {
        var known = _knowledge.GetServiceEntry(serviceName);
        if (known is not null)
        {
            return known.RiskLevel;
        }

        string path = (binaryPath ?? string.Empty).Trim().Trim('"');
        bool systemBinary = path.Length == 0
            || path.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\Program Files", StringComparison.OrdinalIgnoreCase);
        bool trustedAccount = string.IsNullOrEmpty(accountName)
            || TrustedAccounts.Any(a => string.Equals(a, accountName, StringComparison.OrdinalIgnoreCase));

        return !systemBinary || path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase)
            ? ServiceRiskLevel.Suspicious
            : trustedAccount ? ServiceRiskLevel.Medium : ServiceRiskLevel.High;
    }

    /// <inheritdoc />
    public IReadOnlyList<WindowsServiceInfo> ParseServicesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        using var document = JsonDocument.Parse(json);
        // ConvertTo-Json writes a single object, not an array, when there is only one service.
        var items = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : [document.RootElement];

        var services = new List<WindowsServiceInfo>();
        foreach (var item in items.Where(i => i.ValueKind == JsonValueKind.Object))
        {
            string name = Text(item, "Name") ?? string.Empty;
            if (name.Length == 0)
            {
                continue;
            }

            string? path = Text(item, "PathName");
            string? account = Text(item, "StartName");
            var known = _knowledge.GetServiceEntry(name);
            services.Add(new WindowsServiceInfo
            {
                ServiceName = name,
                DisplayName = Text(item, "DisplayName") ?? name,
                Status = Text(item, "State") ?? string.Empty,
                StartType = Text(item, "StartMode") ?? string.Empty,
                Description = Text(item, "Description"),
                BinaryPath = path,
                AccountName = account,
                ProcessId = item.TryGetProperty("ProcessId", out var pid) && pid.TryGetInt32(out var id) ? id : 0,
                RiskLevel = CalculateRiskLevel(name, path, account),
                Category = _knowledge.GetCategory(name),
                IsEssential = _knowledge.IsEssential(name),
                Recommendation = known?.Recommendation,
            });
        }

        return services;
    }

    private static string? Text(JsonElement item, string property) =>
        item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
