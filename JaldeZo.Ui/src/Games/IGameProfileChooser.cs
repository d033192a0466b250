using JaldeZo.Core.Models;

namespace JaldeZo.Ui.Games;

/// <summary>Deja elegir qué cambios del perfil de un juego aplicar; null si la persona cancela.</summary>
public interface IGameProfileChooser
{
    /// <summary>Muestra la vista previa y devuelve los ids marcados.</summary>
    IReadOnlyList<string>? Choose(GameProfilePreview preview);
}
