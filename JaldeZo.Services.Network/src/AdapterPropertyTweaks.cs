/*
 * Reads those advanced properties of an adapter that match a fixed keyword list and sets each one
 * found to '0', journaling the old value of each before any change. DisableAsync calls ReadAsync,
 * whose PowerShell output ParseProperties turns into a keyword-to-value map. It then records the
 * entries and hands the present keywords to RunSetAsync, which runs one elevated script and
 * returns failure messages.
 */
using System.Diagnostics;
using System.Text.Json;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Network;

/// <summary>
/// Hace verificable y reversible la deshabilitación del ahorro de energía del NIC:
/// lee el estado previo y lo deja en la revisión antes de cambiar nada.
/// </summary>
internal sealed class AdapterPropertyTweaks
{
    /// <summary>Propiedades conocidas que se ponen a <c>RegistryValue = '0'</c>.</summary>
    public static readonly IReadOnlyList<string> Keywords = new[]
    {
        "*EEE", "EnableGreenEthernet", "AdvancedEEE", "GigaLite", "PowerSavingMode",
        "*InterruptModeration", "*FlowControl", "*LsoV2IPv4", "*LsoV2IPv6",
        "*WakeOnPattern", "*WakeOnMagicPacket"
    };

    private readonly IProcessRunner _processRunner;

    public AdapterPropertyTweaks(IProcessRunner processRunner)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        _processRunner = processRunner;
    }

    /// <summary>Lee las propiedades conocidas que el adaptador tiene y su valor actual.</summary>
    public async Task<IReadOnlyDictionary<string, string>> ReadAsync(string adapterName, CancellationToken ct)
    {
        // The keywords and the adapter name both go through PowerShellQuoting.QuoteLiteral before
        // being spliced into the script; only the first RegistryValue element of each property is
        // kept, as a string.
        var list = string.Join(",", Keywords.Select(PowerShellQuoting.QuoteLiteral));
        var script = "$ErrorActionPreference = 'Stop'\r\n$kw = @(" + list + ")\r\n"
            + "$props = @(Get-NetAdapterAdvancedProperty -Name " + PowerShellQuoting.QuoteLiteral(adapterName) + " -ErrorAction SilentlyContinue)\r\n"
            + "$out = @($props | Where-Object { $kw -contains $_.RegistryKeyword } | ForEach-Object { [PSCustomObject]@{ Keyword = [string]$_.RegistryKeyword; Value = [string]($_.RegistryValue | Select-Object -First 1) } })\r\n"
            + "ConvertTo-Json -InputObject $out -Compress";
        var result = await _processRunner.RunPowerShellAsync(script, TimeSpan.FromSeconds(20), cancellationToken: ct);
        // A failed run gives an empty map, which makes DisableAsync do nothing.
        return result.IsSuccess ? ParseProperties(result.StandardOutput) : new Dictionary<string, string>();
    }

    private static IReadOnlyDictionary<string, string> ParseProperties(string? output)
    {
        // Keys ignore case and a repeated keyword keeps its last value; a missing or null Value
        // becomes an empty string.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(output))
        {
            return map;
        }

        try
        {
            using var document = JsonDocument.Parse(output.Trim());
            var elements = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().ToList()
                : [document.RootElement.Clone()];
            foreach (var element in elements.Where(static i => i.ValueKind == JsonValueKind.Object))
            {
                if (element.TryGetProperty("Keyword", out var keywordElement))
                {
                    var keyword = keywordElement.GetString();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        map[keyword] = (element.TryGetProperty("Value", out var valueElement) ? valueElement.GetString() : null) ?? string.Empty;
                    }
                }
            }
        }
        catch (JsonException ex)
        {
            // Invalid JSON is only logged; the map is still empty because parsing fails before the
            // loop.
            Trace.TraceWarning($"Salida de propiedades avanzadas no válida: {ex.Message}");
        }

        return map;
    }

    /// <summary>
    /// Deshabilita el ahorro de energía conocido en el adaptador dado, <b>guardando antes el valor
    /// original</b>. Solo toca las listadas en <see cref="Keywords"/> que el adaptador tiene.
    /// </summary>
    public async Task<IReadOnlyList<string>> DisableAsync(string adapterName, IRollbackJournal journal, CancellationToken ct)
    {
        var current = await ReadAsync(adapterName, ct);
        // Order follows Keywords, not the adapter's output; with nothing present, no journal entry
        // is written and no elevated script runs.
        var present = Keywords.Where(current.ContainsKey).ToList();
        if (present.Count == 0)
        {
            return Array.Empty<string>();
        }

        foreach (var keyword in present)
        {
            // Every entry is written before the set script runs, including for keywords whose set
            // later fails, so the journal holds each original value.
            await journal.RecordAsync(new RollbackEntry
            {
                SessionId = journal.CurrentSessionId,
                Origin = "Network",
                Kind = RollbackKind.NetworkAdapterSetting,
                Target = adapterName,
                Name = keyword,
                ExistedBefore = true,
                OriginalValue = current[keyword],
                NewValue = "0"
            }, ct);
        }

        // The result lists failures only; an empty list means no FAIL line and a successful run.
        return await RunSetAsync(adapterName, present, ct);
    }

    private async Task<IReadOnlyList<string>> RunSetAsync(string adapterName, IReadOnlyList<string> keywords, CancellationToken ct)
    {
        // Una sola invocación para las propiedades que sí existen, una por una para que el fallo de
        // una no tumbe el resto.
        var script = "$ErrorActionPreference = 'Stop'\r\nforeach ($kw in @(" + string.Join(",", keywords.Select(PowerShellQuoting.QuoteLiteral)) + ")) {\r\n"
            + "    try { Set-NetAdapterAdvancedProperty -Name " + PowerShellQuoting.QuoteLiteral(adapterName) + " -RegistryKeyword $kw -RegistryValue '0' -ErrorAction Stop; \"OK:$kw\" }\r\n"
            + "    catch { \"FAIL:${kw}:\" + $_.Exception.Message }\r\n"
            + "}";

        // One elevated run with a 60-second timeout covers every keyword.
        var result = await _processRunner.RunPowerShellAsync(script, TimeSpan.FromSeconds(60), requiresElevation: true, cancellationToken: ct);
        // Lines are split on newline and trimmed, so CRLF output works. A line like FAIL:*EEE:some
        // message becomes "Propiedad *EEE:some message" once the five-character prefix is cut, and
        // OK lines are ignored.
        var failed = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("FAIL:", StringComparison.Ordinal))
            .Select(l => "Propiedad " + l[5..])
            .ToList();
        if (!result.IsSuccess)
        {
            // An unsuccessful run adds one more message, so failures can come both from FAIL lines
            // and from the run itself.
            failed.Add($"El script de propiedades del adaptador falló (código {result.ExitCode}): {result.StandardError}");
        }

        return failed;
    }
}
