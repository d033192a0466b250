using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace JaldeZo.Core.Models
{
    /// <summary>
    /// Informe consolidado del estado de salud del sistema.
    /// </summary>
    public record SystemHealthReport
    {
        /// <summary>Puntuación global de salud (0-100).</summary>
        public int Score { get; init; } = 0;

        /// <summary>Bytes totales de archivos temporales y basura encontrados.</summary>
        public long JunkBytesFound { get; init; } = 0;

        /// <summary>Número de aplicaciones de inicio automático detectadas.</summary>
        public int StartupAppsCount { get; init; } = 0;

        /// <summary>Memoria RAM en estado de espera (MB) actualmente ocupada en caché.</summary>
        public long StandbyMemoryMb { get; init; } = 0;

        /// <summary>Cantidad de entradas de seguridad o Registro con comportamiento sospechoso.</summary>
        public int SecurityAnomaliesCount { get; init; } = 0;

        /// <summary>Lista estructurada de acciones sugeridas para el usuario.</summary>
        public IReadOnlyList<string> RecommendedActions { get; init; } = [];

        /// <summary>Lista de problemas detectados en el sistema.</summary>
        public IReadOnlyList<string> IssuesList { get; init; } = [];

        /// <summary>Flag informativo de si el sistema puede ser optimizado automáticamente con seguridad.</summary>
        public bool CanAutoFix { get; init; } = true;
    }

    /// <summary>
    /// Resultado de la verificación térmica de un componente del sistema.
    /// </summary>
    public record ThermalAssessment(
        string ComponentName,
        float CurrentTempCelsius,
        float MaxSafeTempCelsius,
        ThermalStatus Status,
        string Recommendation
    )
    {
        /// <summary>Texto descriptivo del estado térmico.</summary>
        public string StatusFormatted => Status switch
        {
            ThermalStatus.Cool => "Óptimo (Frío)",
            ThermalStatus.Normal => "Normal (Seguro)",
            ThermalStatus.Warm => "Templado (En carga)",
            ThermalStatus.Hot => "Caliente (Atención)",
            ThermalStatus.Critical => "¡Crítico! (Peligro)",
            ThermalStatus.ThrottlingDetected => "Límite Térmico",
            _ => "Verificado"
        };
    }

    /// <summary>
    /// Registro de la ejecución del proceso de desinstalación de una aplicación.
    /// </summary>
    public record UninstallResult
    {
        /// <summary>Nombre de visualización de la aplicación desinstalada.</summary>
        public required string AppName { get; init; }

        /// <summary>Indica si la desinstalación se completó de manera exitosa (incluso con huérfanos borrados).</summary>
        public required bool Success { get; init; }

        /// <summary>Fases del ciclo de vida de la desinstalación que se completaron correctamente.</summary>
        public required UninstallPhase[] CompletedPhases { get; init; }

        /// <summary>Cantidad total de claves removidas en el Registro de Windows.</summary>
        public int RegistryKeysRemoved { get; init; } = 0;

        /// <summary>Cantidad de archivos eliminados del sistema de archivos.</summary>
        public int FilesRemoved { get; init; } = 0;

        /// <summary>Cantidad de carpetas vacías o huérfanas colapsadas.</summary>
        public int DirectoriesRemoved { get; init; } = 0;

        /// <summary>Cantidad de tareas programadas canceladas.</summary>
        public int ScheduledTasksRemoved { get; init; } = 0;

        /// <summary>Cantidad de servicios de apoyo detenidos y borrados.</summary>
        public int ServicesRemoved { get; init; } = 0;

        /// <summary>Mensaje técnico de error interno, si el proceso falla.</summary>
        public string? ErrorMessage { get; init; }

        /// <summary>Ruta del manifiesto que contiene el rollback de la desinstalación (si está habilitado).</summary>
        public string? RollbackFilePath { get; init; }

        /// <summary>Lista de desinstaladores fallidos o acciones parciales que no se pudieron concretar.</summary>
        public IReadOnlyList<string> Failures { get; init; } = [];

        /// <summary>Flag informativo de éxito parcial detectado.</summary>
        public bool IsPartial { get; init; }
    }

    /// <summary>
    /// Resultado agregador de una operación de desinstalación.
    /// </summary>
    public record UninstallExecutionResult
    {
        /// <summary>Nombre de la aplicación procesada.</summary>
        public required string AppName { get; init; }

        /// <summary>Indica si el ciclo de desinstalación concluyó sin fallos catastróficos.</summary>
        public required bool Success { get; init; }

        /// <summary>Código de salida devuelto por el desinstalador ejecutado.</summary>
        public int ExitCode { get; init; } = 0;

        /// <summary>Error técnico adjunto al fallo interno, si existe.</summary>
        public string? ErrorMessage { get; init; }
    }
}
