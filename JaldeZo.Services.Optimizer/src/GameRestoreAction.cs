namespace JaldeZo.Services.Optimizer;

/// <summary>Qué se hizo con un archivo al restaurar la configuración original.</summary>
public enum GameRestoreAction
{
    /// <summary>Se devolvió el contenido original.</summary>
    Restored,

    /// <summary>El archivo no existía antes y se borró.</summary>
    Deleted,

    /// <summary>No se pudo restaurar.</summary>
    Failed,
}
