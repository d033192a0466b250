/*
 * Turns an engine type into a fixed list of tweak definitions, each naming the target file, an
 * INI-style section, a key and a string value. Build picks the list by engine: both Unreal
 * versions share one list, the two Capcom types share another, and any other engine gets an empty
 * collection. Every call creates new List instances. poolSizeMb affects only the Unreal list. The
 * tweak ids line up with GameConfigTweakAdvice: the Unreal and Unity ids have dedicated advice,
 * while the Capcom, RedEngine and Dantelion ids fall through to its Fallback, which adds the
 * unverified-key warning based on their Engine value.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Catálogo de tweaks de configuración por motor. Cada tweak lleva la razón
/// del beneficio en su descripción. <see cref="Build"/> arma la lista para un
/// motor concreto.
/// </summary>
public static class GameConfigTweakCatalog
{
  /// <summary>
  /// Tamaño de respaldo, en MB, del pool de streaming de texturas cuando no se
  /// pudo calcular un presupuesto a partir de la VRAM real.
  /// </summary>
  public const int ConservativePoolSizeMb = 2048;

  /// <summary>
  /// Tweaks aplicables para un motor sobre el archivo indicado. Si el motor no
  /// está en el catálogo, devuelve lista vacía.
  /// </summary>
  public static IReadOnlyList<GameConfigTweakDefinition> Build(GameEngineType engine, string targetFile, int poolSizeMb) => engine switch
  {
    GameEngineType.UnrealEngine5 or GameEngineType.UnrealEngine4 => Unreal(targetFile, poolSizeMb),
    GameEngineType.CapcomREEngine or GameEngineType.CapcomDragonsDogma => Capcom(engine, targetFile),
    GameEngineType.RedEngine => RedEngine(targetFile),
    GameEngineType.FromSoftwareDantelion => Dantelion(targetFile),
    GameEngineType.UnityIL2CPP => Unity(targetFile),
    _ => [],
  };

  /// <summary>
  /// Fills the positional constructor with null as the sixth argument, so every definition built by
  /// this catalog leaves that member null.
  /// </summary>
  private static GameConfigTweakDefinition T(string id, string file, string section, string key,
                                             string value, string desc, GameEngineType engine)
    => new(id, file, section, key, value, null, desc, engine);

  /// <summary>
  /// Every entry is tagged UnrealEngine5 even when Build was asked for UnrealEngine4, so
  /// tweak.Engine does not echo the requested engine. The pool size is formatted with the invariant
  /// culture: poolMb 3072 gives the value "3072" whatever the thread culture is. The same number is
  /// also interpolated into the description text.
  /// </summary>
  private static List<GameConfigTweakDefinition> Unreal(string f, int poolMb) =>
  [
    T("UE5_NANITE_MAX_PIXELS",         f, "SystemSettings", "r.Nanite.MaxPixelsPerEdge",            "4.0",
      "Optimiza el umbral de teselado y LOD en mallas Nanite eliminando sobrecarga en GPU", GameEngineType.UnrealEngine5),
    T("UE5_LUMEN_DIFFUSE_ASYNC",       f, "SystemSettings", "r.Lumen.DiffuseTrace.Async",           "1",
      "Mueve el trazado de Lumen a hilos de computo asincronos en hardware DirectX 12", GameEngineType.UnrealEngine5),
    T("UE5_GC_TIME_PURGE",             f, "SystemSettings", "gc.TimeBetweenPurgingPendingKillObjects", "120",
      "Reduce pausas de micro-congelamiento espaciando el Garbage Collector a 120s", GameEngineType.UnrealEngine5),
    T("UE5_STREAMING_POOL_SIZE",       f, "SystemSettings", "r.Streaming.PoolSize",                 poolMb.ToString(System.Globalization.CultureInfo.InvariantCulture),
      $"Asigna un pool de {poolMb}MB a texturas (derivado de la VRAM disponible) para reducir el stuttering de carga", GameEngineType.UnrealEngine5),
    T("UE5_CREATE_SHADERS_ON_LOAD",    f, "SystemSettings", "r.CreateShadersOnLoad",                "1",
      "Precompila los sombreadores en carga para erradicar el PSO shader stuttering", GameEngineType.UnrealEngine5)
  ];

  /// <summary>
  /// Receives the engine from Build and stamps it on each entry, so a CapcomDragonsDogma request
  /// keeps that type. The texture buffer value is the fixed string "2048" and does not depend on
  /// poolSizeMb.
  /// </summary>
  private static List<GameConfigTweakDefinition> Capcom(GameEngineType engine, string f) =>
  [
    T("RE_JOB_WORKER_PRIORITY",        f, "System", "JobWorkerThreadPriority", "High",
      "Prioriza los hilos de trabajo del motor Capcom sobre servicios secundarios de fondo", engine),
    T("RE_RENDERING_THREAD_PRIORITY",  f, "System", "RenderingThreadPriority", "High",
      "Asegura la entrega continua de fotogramas al pipeline de renderizado de la GPU", engine),
    T("RE_DIRECT_STORAGE",             f, "System", "DirectStorageEnable",      "1",
      "Habilita la descompresion y streaming NVMe por GPU DirectStorage en DirectX 12", engine),
    T("RE_TEXTURE_STREAMING_BUFFER",   f, "Graphics", "TextureStreamingBufferSize", "2048",
      "Aumenta el bufer de streaming de texturas a 2048MB evitando popping visual", engine)
  ];

  /// <summary>
  /// The three entries go to three different sections (Rendering, Graphics, Gameplay) of the same
  /// target file.
  /// </summary>
  private static List<GameConfigTweakDefinition> RedEngine(string f) =>
  [
    T("RED_ASYNC_COMPUTE",             f, "Rendering", "AsyncCompute",          "true",
      "Habilita computo asincrono en colas DirectX 12 concurrentes", GameEngineType.RedEngine),
    T("RED_MOTION_BLUR",               f, "Graphics", "MotionBlur",             "false",
      "Desactiva desenfoque de movimiento ahorrando pasos de postprocesado", GameEngineType.RedEngine),
    T("RED_CROWD_DENSITY",             f, "Gameplay", "CrowdDensity",           "Medium",
      "Modera la densidad de multitud aliviando cuellos de botella en la CPU", GameEngineType.RedEngine)
  ];

  /// <summary>
  /// All three entries share the Graphics section. MotionBlur is written as "0" here, whereas
  /// RedEngine writes "false".
  /// </summary>
  private static List<GameConfigTweakDefinition> Dantelion(string f) =>
  [
    T("DANTELION_SHADER_PRECOMP",      f, "Graphics", "AntiMicroStutterShaderPrecomp", "1",
      "Precompilacion anticipada de PSO shaders en DirectX 12 contra micro-stutter", GameEngineType.FromSoftwareDantelion),
    T("DANTELION_MOTION_BLUR",         f, "Graphics", "MotionBlur",             "0",
      "Desactiva motion blur para mayor nitidez visual y menor latencia de fotograma", GameEngineType.FromSoftwareDantelion),
    T("DANTELION_CHROMATIC_ABERRATION", f, "Graphics", "ChromaticAberration",   "0",
      "Desactiva aberracion cromatica innecesaria reduciendo pasadas de shader", GameEngineType.FromSoftwareDantelion)
  ];

  /// <summary>
  /// Both entries use the section named "Unity". Their ids match the shared case in
  /// GameConfigTweakAdvice, which titles them "key = value" and warns that a game update can
  /// regenerate the file.
  /// </summary>
  private static List<GameConfigTweakDefinition> Unity(string f) =>
  [
    T("UNITY_GC_MAX_TIME_SLICE",       f, "Unity", "gc-max-time-slice",         "1",
      "Fuerza micro-rebanadas del Garbage Collector a 1ms evitando congelamientos de 30-50ms", GameEngineType.UnityIL2CPP),
    T("UNITY_GFX_ENABLE_JOB",          f, "Unity", "gfx-enable-gfx-jobs",       "1",
      "Separa el trabajo de renderizado en hilos paralelos nativos de alto rendimiento", GameEngineType.UnityIL2CPP)
  ];
}
