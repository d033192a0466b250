namespace JaldeZo.Ui.ZeroMode;

/// <summary>Reconoce el ejecutable de un juego conocido.</summary>
public interface IGameProcessDetector
{
    bool IsGameProcess(string processName);
}
