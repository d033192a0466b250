namespace JaldeZo.Services.Optimizer;

/// <summary>Resultado de cargar el estado guardado de Super Boost.</summary>
public enum SuperBoostStateLoadStatus
{
    /// <summary>No hay estado guardado.</summary>
    NotFound,

    /// <summary>Estado cargado y válido.</summary>
    Loaded,

    /// <summary>Archivo ilegible o con contenido inválido (se pone en cuarentena).</summary>
    Corrupt,

    /// <summary>Versión de esquema desconocida.</summary>
    UnsupportedSchema,

    /// <summary>No se pudo asegurar el archivo; no se confía en su contenido.</summary>
    Untrusted,
}
