using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>Almacén del estado de Super Boost, para revertirlo tras un cierre inesperado.</summary>
public interface ISuperBoostStateStore
{
    /// <summary>Guarda el estado; false con el motivo si no se pudo.</summary>
    bool TrySave(SuperBoostPersistedState state, out string? error);

    /// <summary>Carga el estado guardado, si lo hay y es de fiar.</summary>
    SuperBoostStateLoadResult Load();

    /// <summary>Borra el estado guardado.</summary>
    bool Delete();
}
