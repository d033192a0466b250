namespace JaldeZo.Ui.ViewModels;

/// <summary>Nivel de salud del sistema según la puntuación; <see cref="Unknown"/> hasta la primera evaluación.</summary>
public enum HealthLevel
{
    Unknown,
    Good,
    Fair,
    Poor,
}
