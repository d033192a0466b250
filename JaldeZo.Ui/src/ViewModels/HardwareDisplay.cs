/*
 * Carries the hardware and OS facts that one screen shows, already formatted as strings, plus two
 * temperature levels and two flags. Because it is a record with init-only properties, a snapshot
 * is built once and changed by copying it with a with expression. Records also compare by value,
 * so two snapshots with equal fields are equal. Every string defaults to empty and each TempLevel
 * defaults to Ok.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels
{
    /// <summary>
    /// Immutable, presentation-only snapshot of hardware telemetry.
    /// </summary>
    public sealed record HardwareDisplay
    {
        public string CpuName { get; init; } = string.Empty;
        public string CpuCores { get; init; } = string.Empty;
        public string GpuName { get; init; } = string.Empty;
        public string GpuDetails { get; init; } = string.Empty;
        public string RamTotal { get; init; } = string.Empty;
        public string RamProfile { get; init; } = string.Empty;
        public string RamTypeBadge { get; init; } = string.Empty;
        public string BoardManufacturer { get; init; } = string.Empty;
        public string MotherboardName { get; init; } = string.Empty;
        public string MotherboardDetails { get; init; } = string.Empty;
        public string BiosVersion { get; init; } = string.Empty;
        public string BiosDetails { get; init; } = string.Empty;
        public string OsName { get; init; } = string.Empty;
        public string OsBuild { get; init; } = string.Empty;
        public string OsStatus { get; init; } = string.Empty;
        public string BiosMode { get; init; } = string.Empty;
        public string CpuTempText { get; init; } = string.Empty;
        public TempLevel CpuTempLevel { get; init; } = TempLevel.Ok;
        public string GpuTempText { get; init; } = string.Empty;
        public TempLevel GpuTempLevel { get; init; } = TempLevel.Ok;
        public string CpuTempNote { get; init; } = string.Empty;
        public string CpuDriverNotice { get; init; } = string.Empty;
        /// <summary>
        /// ShowCpuDriverHelp and CpuNeedsAdmin stay false unless an initializer sets them.
        /// </summary>
        public bool ShowCpuDriverHelp { get; init; }
        public bool CpuNeedsAdmin { get; init; }
        public string GpuTempNote { get; init; } = string.Empty;

        /// <summary>
        /// Loading is a single shared instance created once with the type. It fills the text fields
        /// with placeholder Spanish wording and "--°C" temperatures, but leaves BiosMode, both
        /// temperature notes, CpuDriverNotice and both flags at their defaults.
        /// </summary>
        public static HardwareDisplay Loading { get; } = new()
        {
            CpuName = "Cargando procesador...",
            CpuCores = "Núcleos: ... | 64 bits",
            GpuName = "Cargando gráfica...",
            GpuDetails = "VRAM: ... | Driver: ...",
            RamTotal = "Cargando...",
            RamProfile = "XMP: ...",
            RamTypeBadge = "RAM",
            BoardManufacturer = "OEM",
            MotherboardName = "Cargando placa base...",
            MotherboardDetails = "Chipset / Modelo detectado",
            BiosVersion = "Cargando BIOS...",
            BiosDetails = "Versión y fecha de compilación",
            OsName = "Windows",
            OsBuild = "Build ...",
            OsStatus = string.Empty,
            CpuTempText = "--°C",
            GpuTempText = "--°C",
            CpuTempLevel = TempLevel.Ok,
            GpuTempLevel = TempLevel.Ok,
        };
    }
}
