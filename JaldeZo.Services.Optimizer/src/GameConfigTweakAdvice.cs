using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>Título, duda sobre el valor y qué se rompe de un tweak.</summary>
public sealed record GameTweakAdvice(string Title, string? DoubtReason, string? WhatCanBreak);

/// <summary>
/// Consejo por tweak de configuración. Cualquier tweak sin entrada propia
/// recibe un aviso genérico.
/// </summary>
public static class GameConfigTweakAdvice
{
  private const string UnverifiedEngine =
    "La clave de este motor no se pudo verificar contra una versión real del juego; si no existe, el ajuste no hace nada.";

  /// <summary>
  /// Devuelve el consejo de un tweak: los tweaks conocidos tienen uno propio;
  /// el resto recibe el aviso por defecto de <see cref="Fallback"/>.
  /// </summary>
  public static GameTweakAdvice For(GameConfigTweakDefinition tweak) => tweak.TweakId switch
  {
    "UE5_NANITE_MAX_PIXELS" => new(
      Title: "Menos detalle en mallas Nanite",
      DoubtReason: "Baja el detalle de las mallas a cambio de una ganancia que no está demostrada en este juego.",
      WhatCanBreak: "Se nota menos detalle en rocas, árboles y construcciones."),
    "UE5_LUMEN_DIFFUSE_ASYNC" => new(
      Title: "Iluminación Lumen en cómputo asíncrono",
      DoubtReason: "El nombre de esta variable no se pudo verificar en la versión actual del juego; si no existe, no hace nada.",
      WhatCanBreak: "Puede no tener efecto o dar parpadeos de iluminación en algunas GPU."),
    "UE5_GC_TIME_PURGE" => new(
      Title: "Limpieza de memoria del juego menos frecuente",
      DoubtReason: null,
      WhatCanBreak: "Usa algo más de memoria RAM mientras juegas."),
    "UE5_STREAMING_POOL_SIZE" => new(
      Title: "Reserva de memoria de texturas",
      DoubtReason: null,
      WhatCanBreak: "Si el valor supera la memoria de video libre, pueden aparecer texturas borrosas o tirones."),
    "UE5_CREATE_SHADERS_ON_LOAD" => new(
      Title: "Compilar sombreadores al cargar",
      DoubtReason: null,
      WhatCanBreak: "La carga inicial del mapa tarda más."),
    "UNITY_GC_MAX_TIME_SLICE" or "UNITY_GFX_ENABLE_JOB" => new(
      Title: TitleOf(tweak),
      DoubtReason: null,
      WhatCanBreak: "Algunos juegos regeneran este archivo al actualizarse y el cambio se pierde."),
    _ => Fallback(tweak),
  };

  /// <summary>
  /// Aviso por defecto: los tweaks de los motores Capcom, RedEngine y Dantelion
  /// llevan el aviso de clave no verificada; el resto, un aviso genérico de
  /// beneficio no demostrado.
  /// </summary>
  private static GameTweakAdvice Fallback(GameConfigTweakDefinition tweak)
    => tweak.Engine is GameEngineType.CapcomREEngine or GameEngineType.CapcomDragonsDogma or
                       GameEngineType.RedEngine or GameEngineType.FromSoftwareDantelion
      ? new(TitleOf(tweak), UnverifiedEngine, "Puede no tener efecto.")
      : new(TitleOf(tweak), "Ajuste sin evaluar: su beneficio no está demostrado.", null);

  private static string TitleOf(GameConfigTweakDefinition tweak)
    => $"{tweak.Key} = {tweak.Value}";
}
