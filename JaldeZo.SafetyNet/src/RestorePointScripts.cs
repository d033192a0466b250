using System.Text.RegularExpressions;
using JaldeZo.Core.Interfaces;

namespace JaldeZo.SafetyNet;

/// <summary>
/// Construcción SEGURA de los scripts de punto de restauración.
/// La descripción viaja como literal PowerShell con comillas simples
/// dobladas — nunca interpolada. Además se valida contra una lista blanca
/// de caracteres.
/// </summary>
internal static class RestorePointScripts
{
    /// <summary>
    /// The limit is applied after trimming, so leading and trailing spaces do not count toward the
    /// 100.
    /// </summary>
    public const int MaxDescriptionLength = 100;

    /// <summary>Lista blanca: letras/dígitos Unicode, espacios y puntuación segura.</summary>
    private static readonly Regex AllowedDescription = new(
        @"^[\p{L}\p{N} _\-.,:;()\[\]#+/&']+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Valida y normaliza la descripción. Lanza ArgumentException si no
    /// cumple: no se escapa, se rechaza lo no permitido.
    /// </summary>
    public static string ValidateDescription(string description)
    {
        // Null, empty or whitespace-only input throws before the trim.
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        string trimmed = description.Trim();
        if (trimmed.Length > MaxDescriptionLength)
        {
            throw new ArgumentException(
                $"La descripción excede {MaxDescriptionLength} caracteres.",
                nameof(description));
        }

        // The apostrophe is allowed; it is still made safe because QuoteLiteral quotes the value.
        if (!AllowedDescription.IsMatch(trimmed))
        {
            throw new ArgumentException(
                "La descripción contiene caracteres no permitidos.",
                nameof(description));
        }

        return trimmed;
    }

    /// <summary>Literal de cadena PowerShell con comilla simple.</summary>
    public static string QuoteLiteral(string value)
    {
        return PowerShellQuoting.QuoteLiteral(value);
    }

    /// <summary>Literal de RestorePointType hacia su nombre de enum de PowerShell/.NET.</summary>
    public static string MapRestorePointType(int type)
    {
        // The value 2 and every unknown value fall back to MODIFY_SETTINGS instead of throwing.
        return type switch
        {
            0 => "APPLICATION_INSTALL",
            1 => "APPLICATION_UNINSTALL",
            3 => "DEVICE_DRIVER_INSTALL",
            _ => "MODIFY_SETTINGS"
        };
    }

    /// <summary>Script que habilita la protección del sistema en el drive del sistema.</summary>
    public static string EnableProtection()
    {
        return "$ErrorActionPreference = 'Stop'\r\n" +
               "Enable-ComputerRestore -Drive ($env:SystemDrive + '\\') -ErrorAction Stop";
    }

    /// <summary>
    /// Script que crea el checkpoint e imprime el SequenceNumber. Fija
    /// SystemRestorePointCreationFrequency a 0 ANTES y restaura siempre el
    /// valor previo en finally.
    /// </summary>
    public static string Checkpoint(string description, string restorePointType)
    {
        // Both values become single-quoted literals, so the description never expands as
        // PowerShell code inside the script.
        string quoted = QuoteLiteral(description);
        string type = QuoteLiteral(restorePointType);

        // Crear checkpoint + obtener SequenceNumber + imprimirlo + restaurar siempre la frecuencia.
        string[] lines =
        [
            "$ErrorActionPreference = 'Stop'",
            "$freqPath = 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore'",
            "$freqName = 'SystemRestorePointCreationFrequency'",
            "$orig = $null",
            "$prop = Get-ItemProperty -Path $freqPath -Name $freqName -ErrorAction SilentlyContinue",
            "if ($prop) { $orig = $prop.$freqName }",
            "try {",
            "    New-ItemProperty -Path $freqPath -Name $freqName -PropertyType DWord -Value 0 -Force | Out-Null",
            $"    Checkpoint-Computer -Description {quoted} -RestorePointType {type} -ErrorAction Stop",
            $"    $rp = Get-ComputerRestorePoint -ErrorAction Stop | Where-Object {{ $_.Description -eq {quoted} }} | Sort-Object SequenceNumber -Descending | Select-Object -First 1",
            "    if (-not $rp) { throw 'El punto de restauracion no aparece en Get-ComputerRestorePoint tras crearlo.' }",
            "    Write-Output $rp.SequenceNumber",
            "} finally {",
            "    if ($null -ne $orig) { New-ItemProperty -Path $freqPath -Name $freqName -PropertyType DWord -Value $orig -Force | Out-Null }",
            "    else { Remove-ItemProperty -Path $freqPath -Name $freqName -ErrorAction SilentlyContinue }",
            "}"
        ];

        return string.Join("\r\n", lines);
    }
}
