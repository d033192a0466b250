namespace JaldeZo.Services.Optimizer;

/// <summary>Carpeta raíz de la que cuelga el archivo de configuración de un juego.</summary>
public enum GameConfigRoot
{
    /// <summary>Carpeta de instalación del juego.</summary>
    InstallDir,

    /// <summary>%LOCALAPPDATA%.</summary>
    LocalAppData,

    /// <summary>%APPDATA%.</summary>
    AppData,

    /// <summary>Documentos del usuario.</summary>
    Documents,
}
