namespace JaldeZo.Services.Optimizer;

/// <summary>Instalación encontrada: carpeta, ejecutable que la confirma y fuente que la reportó.</summary>
public sealed record InstalledGameHit(string Directory, string ExecutableName, string Source);
