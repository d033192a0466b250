using System;
using System.Collections.Generic;
using System.Linq;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Hardware.Diagnostics;

/// <summary>One enumerated Raw Input device: its kind, device path and product name.</summary>
public sealed record RawDeviceListEntry(string Type, string Path, string? Product);

/// <summary>
/// <b>Pure presentation</b> of the <c>--list-devices</c> output: turns enumerated Raw Input devices into
/// human-readable lines in a <b>deterministic order</b> (devices with VID/PID first, then by VID/PID, interface
/// and type), each followed by a line with its abbreviated path and the full path. No host lifecycle and no
/// hardware access, so the ordering and format are tested in isolation.
/// </summary>
public static class RawDeviceListFormatter
{
    /// <summary>Lines (dump title + two per device) of a <c>--list-devices</c> dump, in deterministic order.</summary>
    public static IReadOnlyList<string> Format(IReadOnlyList<RawDeviceListEntry> entries)
    {
        // The title counts every entry passed in, and each device adds exactly two lines, so the
        // result has 1 + 2 × count lines.
        var lines = new List<string>
        {
            $"Dispositivos Raw Input presentes: {entries.Count} dispositivo(s) (solo lectura)",
        };

        // Devices with VID/PID sort first; ties break ordinally on VID/PID, then interface
        // (missing treated as empty), then type, so output is stable across runs.
        foreach (var (e, id) in entries
            .Select(e => (e, id: DeviceIdentity.Parse(e.Path, e.Product)))
            .OrderBy(r => r.id.HasVidPid ? 0 : 1)
            .ThenBy(r => r.id.VidPidCompact, StringComparer.Ordinal)
            .ThenBy(r => r.id.Interface ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(r => r.e.Type, StringComparer.Ordinal))
        {
            // Fixed column widths keep rows aligned; a blank or missing product shows a
            // placeholder instead of an empty column.
            lines.Add($"  [{e.Type,-7}] {id.VidPidCompact,-9} | {id.InterfaceText,-11} | {(string.IsNullOrWhiteSpace(e.Product) ? "(sin nombre de producto)" : e.Product)}");
            lines.Add("      " + DeviceBreakdownFormatter.AbbreviatePath(e.Path) + "   ruta: " + e.Path);
        }

        return lines;
    }
}
