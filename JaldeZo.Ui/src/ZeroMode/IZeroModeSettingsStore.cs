namespace JaldeZo.Ui.ZeroMode;

/// <summary>Lo que el Modo Cierre Cero recuerda entre sesiones.</summary>
public interface IZeroModeSettingsStore
{
    /// <summary>Los ajustes guardados, o <see cref="ZeroModeSettings.Empty"/>.</summary>
    ZeroModeSettings Load();

    /// <summary>Guarda; false con el motivo si no se pudo.</summary>
    bool TrySave(ZeroModeSettings settings, out string error);
}
