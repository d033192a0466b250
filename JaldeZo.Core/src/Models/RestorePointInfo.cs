/*
 * Positional record for a restore point's description, creation time, type and sequence number,
 * plus a Spanish display label for its type.
 */
using System;

namespace JaldeZo.Core.Models;

public record RestorePointInfo(
    string Description,
    DateTime CreatedAt,
    RestorePointType Type,
    long SequenceNumber)
{
    /// <summary>
    /// Maps each known type to its Spanish label; any other value, including an undefined cast,
    /// falls back to the generic label.
    /// </summary>
    public string TypeFormatted => Type switch
    {
        RestorePointType.ApplicationInstall => "Instalación de Aplicación",
        RestorePointType.ApplicationUninstall => "Desinstalación de Programa",
        RestorePointType.ModifySettings => "Ajuste de Configuración",
        RestorePointType.SystemCheckpoint => "Punto Automático de Windows",
        RestorePointType.Manual => "Copia Manual de Seguridad",
        _ => "Punto de Restauración"
    };
}
