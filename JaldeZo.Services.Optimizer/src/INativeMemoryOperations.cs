namespace JaldeZo.Services.Optimizer;

/// <summary>Operaciones nativas de memoria que usa <see cref="MemoryCleanerService"/> (sustituible en pruebas).</summary>
public interface INativeMemoryOperations
{
    /// <summary>Memoria física disponible, en bytes.</summary>
    long GetAvailablePhysicalMemoryBytes();

    /// <summary>Memoria en la lista standby, en bytes, o null si no se pudo leer.</summary>
    long? GetStandbyMemoryBytes();

    /// <summary>Vacía la lista standby.</summary>
    NativeOperationResult PurgeStandbyList();

    /// <summary>Recorta el working set de los procesos accesibles; devuelve los bytes recortados.</summary>
    long EmptyWorkingSets();

    /// <summary>Recorta el working set del proceso del handle dado.</summary>
    void TrimWorkingSet(nint processHandle);
}
