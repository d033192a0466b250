namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Cambio de Registro que aplica o deshace un ajuste del módulo de optimización: la clave, el
/// nombre del valor, el valor que se aplica y el que se restaura.
/// </summary>
internal sealed record RegistryChange(string Key, string Name, object? ApplyValue, object? RestoreValue);
