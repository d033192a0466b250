using System.Diagnostics;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>Acceso a procesos del sistema para el motor de prioridades (sustituible en pruebas).</summary>
public interface IProcessSystemAccessor
{
    /// <summary>PID del proceso de la ventana en primer plano, o null.</summary>
    int? GetForegroundProcessId();

    /// <summary>Nombre del proceso, o null si ya no existe.</summary>
    string? GetProcessName(int processId);

    /// <summary>Prioridad actual, o null si no se pudo leer.</summary>
    ProcessPriorityClass? GetProcessPriority(int processId);

    /// <summary>Cambia la prioridad; false si no se pudo.</summary>
    bool SetProcessPriority(int processId, ProcessPriorityClass priority);

    /// <summary>Máscara de afinidad actual, o null si no se pudo leer.</summary>
    long? GetProcessAffinity(int processId);

    /// <summary>Cambia la afinidad; false si no se pudo.</summary>
    bool SetProcessAffinity(int processId, long affinityMask);

    /// <summary>Procesos en marcha con su uso de CPU (0-100 sobre todo el equipo) desde la llamada anterior.</summary>
    IReadOnlyList<ProcessCpuSnapshot> GetRunningProcessesSnapshot();
}
