namespace JaldeZo.Services.Hardware;

/// <summary>
/// Resultado de registrar las fuentes de sondeo: si tuvo éxito, el error Win32 y la
/// operación a la que corresponde.
/// </summary>
public readonly record struct RawInputRegistrationResult(bool Success, int Win32Error, string Operation);
