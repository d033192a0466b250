namespace JaldeZo.Ui.ZeroMode;

/// <summary>Abre un programa por su ruta.</summary>
public interface IProgramLauncher
{
    /// <summary>Intenta abrir <paramref name="path"/>; false con el motivo si falla.</summary>
    bool TryLaunch(string path, out string error);
}
