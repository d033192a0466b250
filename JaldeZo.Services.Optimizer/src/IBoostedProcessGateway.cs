using System.Diagnostics;

namespace JaldeZo.Services.Optimizer;

/// <summary>Consulta y restauración del proceso de juego acelerado por Super Boost.</summary>
public interface IBoostedProcessGateway
{
    /// <summary>Nombre y hora de inicio del proceso, o null si ya no existe.</summary>
    BoostedProcessIdentity? TryGetIdentity(int processId);

    /// <summary>Devuelve la prioridad y la afinidad originales; false si no se pudo.</summary>
    bool TryRestore(int processId, ProcessPriorityClass priority, long? affinityMask);
}
