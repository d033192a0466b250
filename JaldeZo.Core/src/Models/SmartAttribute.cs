namespace JaldeZo.Core.Models;

/// <summary>
/// Atributo SMART de un disco físico.
/// </summary>
public record SmartAttribute(
    byte Id,
    string Name,
    int CurrentValue,
    int WorstValue,
    int Threshold,
    long RawValue,
    SmartAttributeStatus Status);
