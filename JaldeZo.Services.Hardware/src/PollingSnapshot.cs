namespace JaldeZo.Services.Hardware;

/// <summary>
/// Instantánea de las cifras de sondeo de un dispositivo.
/// </summary>
public readonly record struct PollingSnapshot(
    double CurrentHz,
    double AverageHz,
    double PeakHz,
    long TotalReports,
    double JitterMicroseconds,
    bool IsActive,
    double Sustained1sHz = 0d,
    double P95Hz = 0d,
    double NearMaxFraction = 0d);
