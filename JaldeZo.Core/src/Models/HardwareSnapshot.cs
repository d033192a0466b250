using System;
using System.Collections.Generic;

namespace JaldeZo.Core.Models;

/// <summary>
/// Read-only hardware/OS snapshot: CPU, GPU, RAM, sensors, motherboard, BIOS and OS details.
/// Sensors that cannot be read are reported as such instead of being fabricated.
/// </summary>
public record HardwareSnapshot
{
    public required string CpuName { get; init; }

    /// <summary>Physical cores (NumberOfCores).</summary>
    public required int CpuCores { get; init; }

    /// <summary>Logical processors (NumberOfLogicalProcessors).</summary>
    public required int CpuThreads { get; init; }

    public required string GpuName { get; init; }
    /// <summary>
    /// Total memory in bytes; check TotalRamIsInstalled before treating it as exact.
    /// </summary>
    public required long TotalRamBytes { get; init; }
    /// <summary>
    /// Indicates whether <see cref="TotalRamBytes"/> came from installed-module data.
    /// When false, the value is a best estimate.
    /// </summary>
    public bool TotalRamIsInstalled { get; init; } = true;
    /// <summary>
    /// Required like the CPU and GPU fields, so a snapshot cannot be built without a RAM profile.
    /// </summary>
    public required RamProfile RamProfile { get; init; }

    /// <summary>OS-level sensor readings. Never fabricated.</summary>
    public required IReadOnlyList<SensorReading> Sensors { get; init; }

    // --- BIOS / firmware / drivers / OS provenance ---
    public string MotherboardManufacturer { get; init; } = "Desconocido";
    /// <summary>
    /// Unreadable firmware fields fall back to visible placeholder text rather than null, so
    /// display code needs no null checks.
    /// </summary>
    public string MotherboardModel { get; init; } = "Desconocido";
    public string BiosVendor { get; init; } = "Desconocido";
    public string BiosVersion { get; init; } = "N/D";
    /// <summary>
    /// Unlike the placeholders above, these default to an empty string when unknown, so callers
    /// must treat empty as not read.
    /// </summary>
    public string BiosReleaseDate { get; init; } = "";
    public string GpuDriverVersion { get; init; } = "";
    public string GpuVramText { get; init; } = "N/D";
    public string OsCaption { get; init; } = "Windows";
    public string OsBuild { get; init; } = "";
    public string OsArchitecture { get; init; } = "64 bits";

    /// <summary>UTC timestamp when the snapshot was captured.</summary>
    public DateTime CapturedAt { get; init; } = DateTime.UtcNow;
}
