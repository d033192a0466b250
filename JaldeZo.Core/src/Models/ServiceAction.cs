namespace JaldeZo.Core.Models;

/// <summary>
/// Representa una acción planificada o ejecutada sobre un servicio.
/// </summary>
public record ServiceAction(
    string ServiceName,
    ServiceActionType Action,
    string Reason);
