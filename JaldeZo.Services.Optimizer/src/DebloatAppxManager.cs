using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Escanea y desinstala apps Appx preinstaladas mediante PowerShell.
/// </summary>
internal sealed class DebloatAppxManager
{
    private readonly IProcessRunner _processRunner;

    public DebloatAppxManager(IProcessRunner processRunner)
    {
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
    }

    /// <summary>
    /// Nombres de los paquetes instalados para el usuario actual, o <see langword="null"/> si el escaneo falló
    /// o no devolvió nada.
    /// </summary>
    public async Task<IReadOnlyList<string>?> TryScanInstalledAsync(CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunPowerShellAsync("Get-AppxPackage | Select-Object -ExpandProperty Name", TimeSpan.FromSeconds(15), false, cancellationToken);
        // Empty output is treated as a failure, so callers cannot tell "no packages" apart from a
        // failed scan.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        return result.StandardOutput
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>Nunca devuelve nulo: un escaneo fallido se expresa como lista vacía.</summary>
    public async Task<IReadOnlyList<string>> ScanInstalledAsync(CancellationToken cancellationToken)
    {
        var scan = await TryScanInstalledAsync(cancellationToken);
        return scan ?? Array.Empty<string>();
    }

    /// <summary>Desinstala el paquete (nombre o patrón con <c>*</c>) y su copia aprovisionada. Devuelve si la remoción se completó sin errores.</summary>
    public async Task<bool> RemoveAsync(string packagePattern, CancellationToken cancellationToken)
    {
        // The pattern is normalized and then quoted before it is put into the script, so the name
        // reaches PowerShell as one literal argument.
        var wildcard = DebloatGuards.QuoteWildcard(DebloatGuards.NormalizePackagePattern(packagePattern));
        var result = await _processRunner.RunPowerShellAsync(BuildRemovalScript(wildcard), TimeSpan.FromSeconds(60), false, cancellationToken);
        return result.IsSuccess;
    }

    private static string BuildRemovalScript(string literal)
    {
        // Continue overrides Stop for this Write-Error only, so one failed package is logged and
        // the loop goes on.
        const string onError = "{ $failed = $true; Write-Error $_.Exception.Message -ErrorAction Continue }";
        // With Stop, each removal error becomes catchable; $failed turns any caught error into
        // exit code 1, which is what IsSuccess reports.
        return "$ErrorActionPreference = 'Stop'; $failed = $false; " +
            "Get-AppxPackage -Name " + literal + " | ForEach-Object { try { Remove-AppxPackage -Package $_.PackageFullName } catch " + onError + " }; " +
            "Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -like " + literal + " } | ForEach-Object { try { Remove-AppxProvisionedPackage -Online -PackageName $_.PackageName | Out-Null } catch " + onError + " }; " +
            "if ($failed) { exit 1 }";
    }

    /// <summary>Compara un nombre con un patrón donde <c>*</c> equivale a cualquier secuencia (sin distinguir mayúsculas).</summary>
    public static bool MatchesPattern(string input, string pattern)
    {
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // Escaping first turns "*" into "\*", so only the asterisk becomes ".*"; for example
        // "Microsoft.*" matches "microsoft.bingnews".
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(input, regex, RegexOptions.IgnoreCase);
    }
}
