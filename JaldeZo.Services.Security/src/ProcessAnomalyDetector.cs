using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Security;

/// <summary>
/// Puntúa los metadatos de un proceso con reglas fijas, sin tocar el proceso. Cada regla que se
/// cumple añade una anomalía y sus puntos; la suma da el nivel: 0 Seguro, 1 Bajo, 2 Medio,
/// 3–4 Alto y 5 o más Malicioso.
/// </summary>
/// <remarks>
/// Las rutas se comparan como texto (con <c>\</c> o <c>/</c>), sin depender de la unidad, para que
/// las reglas den lo mismo en cualquier equipo que las evalúe.
/// </remarks>
public sealed class ProcessAnomalyDetector : IProcessAnomalyDetector
{
    /// <summary>Uso medio de CPU (en %) a partir del cual se señala el proceso.</summary>
    private const double HighCpuPercent = 50;

    /// <summary>Nombres de procesos del sistema que el malware suele suplantar.</summary>
    private static readonly HashSet<string> SystemImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost", "lsass", "csrss", "smss", "wininit", "winlogon", "services", "spoolsv",
        "taskhostw", "dllhost", "rundll32", "conhost", "dwm", "lsaiso", "sihost", "fontdrvhost",
    };

    /// <summary>Carpetas escribibles por el usuario donde no suele vivir software instalado.</summary>
    private static readonly string[] UserWritableSegments =
    [
        @"\appdata\", @"\temp\", @"\downloads\", @"\users\public\", @"\$recycle.bin\",
    ];

    /// <inheritdoc />
    public AnomalyAssessment Analyze(ProcessMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var anomalies = new List<string>();
        int score = 0;
        string path = metadata.ExecutablePath.Replace('/', '\\').ToLowerInvariant();

        if (path.Length == 0)
        {
            // Sin ruta no se puede comprobar la firma ni la ubicación.
            anomalies.Add("Ruta del ejecutable no accesible: no se pudo verificar la firma");
            score += 1;
        }
        else
        {
            if (!metadata.HasValidSignature)
            {
                anomalies.Add("Ejecutable sin firma digital válida");
                score += 1;
            }

            if (UserWritableSegments.Any(path.Contains))
            {
                anomalies.Add("Se ejecuta desde una carpeta de usuario o temporal");
                score += 2;
            }

            if (SystemImageNames.Contains(metadata.ProcessName) && !IsInSystemDirectory(path))
            {
                anomalies.Add($"Nombre de proceso del sistema ({metadata.ProcessName}) fuera de System32");
                score += 3;
            }
        }

        if (IsEncodedPowerShell(metadata))
        {
            anomalies.Add("PowerShell con un comando codificado en la línea de comandos");
            score += 3;
        }

        if (metadata.HasNetworkConnections && string.IsNullOrWhiteSpace(metadata.MainWindowTitle))
        {
            anomalies.Add("Conexiones de red abiertas sin ventana visible");
            score += 1;
        }

        if (metadata.CpuPercent >= HighCpuPercent)
        {
            anomalies.Add($"Uso de CPU sostenido elevado ({metadata.CpuPercent:0} %)");
            score += 1;
        }

        return new AnomalyAssessment
        {
            ThreatLevel = score switch
            {
                0 => ProcessThreatLevel.Safe,
                1 => ProcessThreatLevel.Low,
                2 => ProcessThreatLevel.Medium,
                <= 4 => ProcessThreatLevel.High,
                _ => ProcessThreatLevel.Malicious,
            },
            Anomalies = anomalies,
            Metadata = metadata,
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<AnomalyAssessment> AnalyzeAll(IReadOnlyList<ProcessMetadata> metadataList)
    {
        ArgumentNullException.ThrowIfNull(metadataList);
        return metadataList.Select(Analyze).ToList();
    }

    private static bool IsInSystemDirectory(string path)
    {
        int lastSeparator = path.LastIndexOf('\\');
        string directory = lastSeparator < 0 ? string.Empty : path[..lastSeparator];
        return directory.EndsWith(@"\windows\system32", StringComparison.Ordinal)
            || directory.EndsWith(@"\windows\syswow64", StringComparison.Ordinal);
    }

    /// <summary>
    /// PowerShell acepta cualquier prefijo de <c>-EncodedCommand</c> (<c>-e</c>, <c>-enc</c>…) y
    /// también <c>-ec</c>, con guion o barra.
    /// </summary>
    private static bool IsEncodedPowerShell(ProcessMetadata metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata.CommandLine)
            || !(metadata.ProcessName.Equals("powershell", StringComparison.OrdinalIgnoreCase)
                 || metadata.ProcessName.Equals("pwsh", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        foreach (string token in metadata.CommandLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Length < 2 || (token[0] != '-' && token[0] != '/'))
            {
                continue;
            }

            string option = token[1..].ToLowerInvariant();
            if (option == "ec" || "encodedcommand".StartsWith(option, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
