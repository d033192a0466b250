using JaldeZo.Core.Measurements;
using JaldeZo.Core.Models;

namespace JaldeZo.Ui.ViewModels;

/// <summary>
/// Igual que el watchdog, el parseo numérico es puro y va por
/// <see cref="TemperatureSelector"/>. Así el CPU puede reportar
/// <em>"No disponible"</em> en lugar de
/// <em>"0 °C"</em>, y un sensor en falta deja de percibirse como "fresco".
/// </summary>
public static class HardwareDisplayBuilder
{
    private const double BytesPerGibibyte = 1024 * 1024 * 1024;
    private const string UnavailableText = "No disponible";

    /// <summary>Umbrales de temperatura para el nivel mostrado.</summary>
    private const float HotThresholdCelsius = 80.0f;
    /// <summary>
    /// A reading strictly above 80 °C is Hot and strictly above 70 °C is Warm, so exactly 80 °C
    /// shows as Warm and exactly 70 °C as Ok; only an Ok status gets a level at all.
    /// </summary>
    private const float WarmThresholdCelsius = 70.0f;

    /// <summary>
    /// Antigüedad máxima de un sensor antes de considerarlo desactualizado;
    /// mismo criterio que el watchdog térmico.
    /// </summary>
    private static readonly TimeSpan SensorMaxAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// <paramref name="cpuUnavailableDetail"/> es el motivo por el que el CPU
    /// no tiene lectura fresca (p. ej. el diagnóstico de que falta el driver
    /// de sensores). Se muestra como nota cuando el CPU no se puede leer; si
    /// viene vacío, se usa el motivo genérico de la selección.
    /// </summary>
    public static HardwareDisplay Build(
        HardwareSnapshot snapshot,
        IReadOnlyList<ThermalAssessment> assessments,
        IReadOnlyList<SensorReading> sensors,
        bool? isElevated = null,
        TimeProvider? clock = null,
        string? cpuUnavailableDetail = null,
        SensorDriverDiagnosis? cpuDiagnosis = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(assessments);
        ArgumentNullException.ThrowIfNull(sensors);

        var now = (clock ?? TimeProvider.System).GetUtcNow();
        // Candidates come from the raw temperature sensors when there are any, so a missing CPU
        // sensor reaches the selector as absent rather than as a 0 °C row.
        var candidates = TemperatureCandidates(assessments, sensors, now);

        // The selector receives the same "now" and age limit for CPU and GPU, so both are judged
        // stale against one instant; passing a fixed TimeProvider makes the result repeatable.
        var cpu = TempView.From(TemperatureSelector.SelectCpu(candidates, now, SensorMaxAge));
        var gpu = TempView.From(TemperatureSelector.SelectGpu(candidates, now, SensorMaxAge));

        // Voltage takes the first reading whose component contains the token, in list order; power
        // prefers a "package" sensor and ignores zero, negative, NaN and infinite values.
        var cpuVoltage = FindSensor(sensors, "CPU", SensorType.Voltage);
        var cpuPower = FindPower(sensors, "CPU");
        var gpuVoltage = FindSensor(sensors, "GPU", SensorType.Voltage);
        var gpuPower = FindPower(sensors, "GPU");

        var mbName = $"{snapshot.MotherboardManufacturer} {snapshot.MotherboardModel}".Trim();
        // Both parts fall back to "Desconocido" elsewhere, so the joined name can be that word
        // twice; it is treated like an empty name.
        var unknownBoard = string.IsNullOrWhiteSpace(mbName) || mbName.Equals("Desconocido Desconocido", StringComparison.OrdinalIgnoreCase);

        // The notice is computed from the selected CPU view, so it can only appear when the CPU
        // temperature ended up Unavailable.
        var (driverNotice, cpuNeedsAdmin) = CpuDriverNoticeFor(cpu, isElevated, cpuDiagnosis);

        return new HardwareDisplay
        {
            CpuDriverNotice = driverNotice,
            ShowCpuDriverHelp = driverNotice.Length > 0,
            CpuNeedsAdmin = cpuNeedsAdmin,
            CpuName = snapshot.CpuName,
            CpuCores = cpuPower.HasValue
                ? $"Núcleos: {snapshot.CpuCores} | Hilos: {snapshot.CpuThreads} | Potencia: {cpuPower.Value:F0} W"
                : $"Núcleos: {snapshot.CpuCores} | Hilos: {snapshot.CpuThreads} | {snapshot.OsArchitecture}",

            GpuName = snapshot.GpuName,
            GpuDetails = GpuDetails(snapshot, gpuPower),

            RamTotal = RamTotalText(snapshot),
            RamProfile = RamProfileText(snapshot.RamProfile),
            RamTypeBadge = string.IsNullOrWhiteSpace(snapshot.RamProfile.MemoryType) || snapshot.RamProfile.MemoryType == "N/D" ? "RAM" : snapshot.RamProfile.MemoryType,

            BoardManufacturer = string.IsNullOrWhiteSpace(snapshot.MotherboardManufacturer) ? "Desconocido" : snapshot.MotherboardManufacturer,
            MotherboardName = unknownBoard ? "Placa Base Desconocida (N/D)" : mbName,
            MotherboardDetails = "Placa Base & Chipset Verificados",

            BiosVersion = string.IsNullOrWhiteSpace(snapshot.BiosVersion) || snapshot.BiosVersion == "N/D" ? "BIOS N/D" : $"BIOS v{snapshot.BiosVersion}",
            BiosDetails = string.IsNullOrEmpty(snapshot.BiosReleaseDate) ? snapshot.BiosVendor : $"Fecha: {snapshot.BiosReleaseDate} • {snapshot.BiosVendor}",

            OsName = snapshot.OsCaption,
            OsBuild = $"Build {snapshot.OsBuild} ({snapshot.OsArchitecture}) • " + SpanishLabels.Administrator(isElevated ?? SpanishLabels.DetectElevation()),
            OsStatus = string.Empty,
            BiosMode = Ui.Platform.FirmwareMode.Current(),

            CpuTempText = cpu.Text(cpuVoltage.HasValue ? $" • {cpuVoltage.Value:F2} V" : string.Empty),
            CpuTempLevel = cpu.Level,
            CpuTempNote = cpu.Result.Status == MeasurementStatus.Unavailable && !string.IsNullOrWhiteSpace(cpuUnavailableDetail) ? cpuUnavailableDetail! : cpu.Note,

            GpuTempText = gpu.Text(gpuVoltage.HasValue ? $" • {gpuVoltage.Value:F2} V" : gpuPower.HasValue ? $" • {gpuPower.Value:F0} W" : string.Empty),
            GpuTempLevel = gpu.Level,
            GpuTempNote = gpu.Note,
        };
    }

    /// <summary>
    /// Aviso de acceso limitado al procesador. Solo aparece cuando el CPU NO se
    /// puede leer y el diagnóstico del motor indica un problema: primero, para
    /// <em>quien abrió la app sin privilegios</em> — abrirla como administrador
    /// desbloquea los sensores; después, si falta el driver PawnIO.
    /// </summary>
    private static (string Notice, bool NeedsAdmin) CpuDriverNoticeFor(
        TempView cpu, bool? isElevated, SensorDriverDiagnosis? diag)
    {
        // Stale or Suspicious readings still show a number, so they get no notice; a null
        // diagnosis or one without a problem also gives none.
        if (cpu.Result.Status != MeasurementStatus.Unavailable || diag == null || !diag.HasProblem)
        {
            return (string.Empty, false);
        }

        // Only an explicit false counts as not elevated; a null isElevated defers to the diagnosis
        // flag. The admin message wins, with the missing driver appended as an extra sentence.
        if (isElevated is false || diag.NotElevated)
        {
            var extra = diag.PawnIoMissing
                ? " Además, tu equipo necesita el controlador de sensores PawnIO (opcional; lo instalas tú)."
                : string.Empty;
            return ("No disponible: abre JaldeZo como administrador para leer la temperatura del procesador." + extra, true);
        }

        if (diag.PawnIoMissing)
        {
            return ("No disponible: tu equipo necesita el controlador de sensores PawnIO (lo instalas tú, es opcional; JaldeZo no lo instala)", false);
        }

        // A problem that is neither missing rights nor a missing driver gives no notice here; the
        // note still carries the diagnosis message.
        return (string.Empty, false);
    }

    private static string RamTotalText(HardwareSnapshot s)
    {
        if (s.TotalRamBytes <= 0)
        {
            return UnavailableText;
        }

        // Binary gibibytes: 17179869184 bytes divide to exactly 16.0 and print as "16.0 GiB".
        var gb = s.TotalRamBytes / BytesPerGibibyte;
        var suffix = s.TotalRamIsInstalled ? "instalados" : "utilizables";
        return $"{gb:F1} GiB {suffix}";
    }

    private static string RamProfileText(RamProfile p)
    {
        // A zero or negative configured speed means it could not be read; the nominal speed is
        // shown only as context, never as the current speed.
        if (p.FrequencyMHz <= 0)
        {
            return p.NominalMHz > 0
                ? $"No disponible (la velocidad configurada no se pudo leer; nominal {p.NominalMHz} MT/s)"
                : UnavailableText;
        }

        // The nominal speed is appended only when it differs, e.g. 3200 configured with 3600
        // nominal gives "3200 MT/s (nominal 3600 MT/s)".
        var nominal = p.NominalMHz > 0 && p.NominalMHz != p.FrequencyMHz ? $" (nominal {p.NominalMHz} MT/s)" : string.Empty;
        return $"{p.FrequencyMHz} MT/s{nominal} • {p.ChannelMode}";
    }

    /// <summary>
    /// Los SENSORES de temperatura se consumen crudos. Usar
    /// `assessments` directamente convertía un faltante en 0 °C (y luego el
    /// watchdog lo leía como caliente y hostil). El fallback a assessments
    /// queda solo por compatibilidad con llamadas sin sensores.
    /// </summary>
    private static IReadOnlyList<SensorReading> TemperatureCandidates(
        IReadOnlyList<ThermalAssessment> assessments, IReadOnlyList<SensorReading> sensors, DateTimeOffset now)
    {
        var raw = sensors.Where(s => s.Type == SensorType.Temperature).ToList();
        if (raw.Count > 0)
        {
            return raw;
        }

        // Every synthesized reading is stamped with "now", so assessment values are never judged
        // stale by age.
        return assessments.Select(a => new SensorReading(
            a.ComponentName, SensorType.Temperature, a.CurrentTempCelsius, null, null, "°C", a.ComponentName, now.UtcDateTime)).ToList();
    }

    private static string GpuDetails(HardwareSnapshot s, float? power)
    {
        if (power.HasValue)
        {
            return $"VRAM: {s.GpuVramText} • Consumo: {power.Value:F0} W • Driver: {s.GpuDriverVersion}";
        }

        return string.IsNullOrEmpty(s.GpuDriverVersion) ? $"VRAM: {s.GpuVramText}" : $"VRAM: {s.GpuVramText} • Driver: {s.GpuDriverVersion}";
    }

    private static float? FindPower(IReadOnlyList<SensorReading> items, string token)
    {
        return items
            .Where(s => s.Type == SensorType.Power
                && float.IsFinite(s.Value)
                && s.Value > 0
                && (s.HardwareComponent.Contains(token, StringComparison.OrdinalIgnoreCase)
                    || s.SensorName.Contains(token, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(s => s.SensorName.Contains("package", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(s => (float?)s.Value)
            .FirstOrDefault();
    }

    private static float? FindSensor(IReadOnlyList<SensorReading> items, string component, SensorType type)
        => items.FirstOrDefault(s => s.HardwareComponent.Contains(component, StringComparison.OrdinalIgnoreCase) && s.Type == type)?.Value;

    private readonly record struct TempView(MeasurementResult<double> Result)
    {
        public static TempView From(MeasurementResult<double> result) => new(result);

        public string Note => Result.Reason ?? string.Empty;

        public TempLevel Level => Result.Status == MeasurementStatus.Ok
            ? Result.Value > HotThresholdCelsius ? TempLevel.Hot
                : Result.Value > WarmThresholdCelsius ? TempLevel.Warm
                : TempLevel.Ok
            : TempLevel.Unknown;

        /// <summary>
        /// Only the Ok text carries the voltage or power suffix; stale and suspicious values are
        /// labelled so they are not read as current.
        /// </summary>
        public string Text(string suffix) => Result.Status switch
        {
            MeasurementStatus.Ok => $"{Result.Value:F0}°C{suffix}",
            MeasurementStatus.Stale => $"Dato desactualizado: {Result.Value:F0}°C",
            MeasurementStatus.Suspicious => $"Valor sospechoso: {Result.Value:F0}°C",
            _ => UnavailableText,
        };
    }
}
