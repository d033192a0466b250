/*
 * Holds a complete configuration text for each catalogued game, keyed by game id, so a whole file
 * can be rebuilt rather than patched key by key. The texts use several layouts: quoted key/value
 * blocks in braces, INI sections with key=value lines, JSON, space-separated console-style lines
 * and key = value lines. For is the only way in: it does one dictionary lookup and hands back the
 * stored text unchanged, or null when the id has no entry. For("cs2") returns the same text as
 * For("CS2"), but For("Overwatch") returns null because only "Overwatch2" is a key. Passing a null
 * id makes Dictionary.TryGetValue throw ArgumentNullException.
 */
namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Plantillas de archivo de configuración por juego, para reconstruir una
/// configuración completa.
/// </summary>
public static class GameConfigTemplates
{
  /// <summary>
  /// Built once at type initialization and never changed afterwards, so every caller of For gets
  /// the same string instances. The entries use index initializers, which call the indexer setter
  /// rather than Add. Because the comparer ignores case, adding "cs2" later would silently replace
  /// the "CS2" text instead of throwing. Each value is a raw string literal whose closing quotes
  /// sit at column zero. No indentation is stripped, so the tabs inside the brace blocks are kept
  /// exactly as typed. The newline just before the closing quotes is not part of the value, so
  /// every template ends without a trailing newline.
  /// </summary>
  private static readonly Dictionary<string, string> Templates = new(StringComparer.OrdinalIgnoreCase)
  {
    ["CS2"] = """
"video.cfg"
{
	"setting.csm_quality"		"3"
	"setting.mat_vsync"		"1"
	"setting.mat_motion_blur_enabled"		"1"
	"setting.r_low_latency"		"0"
	"setting.reflex_low_latency"		"0"
	"setting.fullscreen"		"1"
	"setting.defaultres"		"1920"
	"setting.defaultresheight"		"1080"
}
""",
    ["Warzone"] = """
RendererWorkerCount:0.0 = "4"
VSync:0.0 = "true"
MotionBlur:0.0 = "true"
WeaponMotionBlur:0.0 = "true"
DepthOfField:0.0 = "true"
Reflex:0.0 = "0"
""",
    ["ApexLegends"] = """
"VideoConfig"
{
	"setting.cl_ragdoll_maxcount"		"8"
	"setting.mat_forceaniso"		"16"
	"setting.mat_picmip"		"0"
	"setting.particle_cpu_level"		"2"
	"setting.r_createmodeldecals"		"1"
	"setting.r_decals"		"1"
	"setting.r_lod_switch_scale"		"1.000000"
	"setting.shadow_enable"		"1"
	"setting.shadow_depth_dimen_min"		"1"
	"setting.mat_vsync_mode"		"1"
	"setting.mat_backbuffer_count"		"1"
	"setting.volumetric_lighting"		"1"
	"setting.dvs_gpuframetime_min"		"0"
	"setting.dvs_gpuframetime_max"		"0"
	"setting.defaultres"		"1920"
	"setting.defaultresheight"		"1080"
}
""",
    ["RocketLeague"] = """
[SystemSettings]
OneFrameThreadLag=True
DynamicShadows=True
DynamicLights=True
Bloom=True
DepthOfField=True
MotionBlur=True
AllowD3D11=True
MaxSmoothedFrameRate=60
LensFlares=True
AmbientOcclusion=True
bFocusLossLimitFPS=False
ResX=1920
ResY=1080
""",
    ["RainbowSixSiege"] = """
[DISPLAY_SETTINGS]
VSync=1
FPSLimit=60

[INPUT]
RawInputMouseKeyboard=0

[HARDWARE_INFO]
GPUAdapter=0
""",
    ["AimLab"] = """
{
  "graphics": {
    "vSync": true,
    "frameRateLimit": 60,
    "graphicsQuality": 3
  }
}
""",
    ["EASportsFC"] = """
WAITFORVSYNC = 1
MSAA_LEVEL = 3
RENDERINGQUALITY = 4
STRAND_BASED_HAIR = 1
CROWD_QUALITY = 2
FULLSCREEN = 1
MAX_FRAME_RATE = 60
TARGET_FRAME_RATE = 60
WINDOWED_BORDERLESS = 0
NIS_AT_FULL_FPS = 0
RESOLUTIONWIDTH = 1920
RESOLUTIONHEIGHT = 1080
""",
    ["Dota2"] = """
"video.cfg"
{
	"setting.fullscreen"		"1"
	"setting.nowindowborder"		"0"
	"setting.mat_vsync"		"1"
	"setting.defaultres"		"1920"
	"setting.defaultresheight"		"1080"
}
""",
    ["Rust"] = """
fps.limit "60"
effects.maxgibs "100"
graphics.shadowdistance "100"
grass.on "true"
gfx.ssaa "true"
graphics.waves "1"
gc.buffer "2048"
""",
    ["LeagueOfLegends"] = """
[General]
WaitVerticalSync=1
EnableGrassSwaying=1
Width=1920
Height=1080

[Performance]
ShadowsEnabled=1
FrameCapType=1
AutoAcquireTarget=1
""",

    // Formato de Unreal.
    ["MarvelRivals"] = """
[ScalabilityGroups]
sg.ResolutionQuality=100.000000
sg.ViewDistanceQuality=3
sg.AntiAliasingQuality=3
sg.ShadowQuality=3
sg.PostProcessQuality=3
sg.TextureQuality=3
sg.EffectsQuality=3
sg.FoliageQuality=3
sg.ShadingQuality=3

[/Script/Engine.GameUserSettings]
bUseVSync=True
ResolutionSizeX=1920
ResolutionSizeY=1080
LastUserConfirmedResolutionSizeX=1920
LastUserConfirmedResolutionSizeY=1080
WindowMode=0
FrameRateLimit=0.000000
bUseDynamicResolution=False
""",
    ["TheFinals"] = """
[ScalabilityGroups]
sg.ResolutionQuality=100.000000
sg.ViewDistanceQuality=3
sg.AntiAliasingQuality=3
sg.ShadowQuality=3
sg.PostProcessQuality=3
sg.TextureQuality=3
sg.EffectsQuality=3
sg.FoliageQuality=3
sg.ShadingQuality=3

[/Script/Engine.GameUserSettings]
bUseVSync=True
ResolutionSizeX=1920
ResolutionSizeY=1080
LastUserConfirmedResolutionSizeX=1920
LastUserConfirmedResolutionSizeY=1080
WindowMode=0
FrameRateLimit=0.000000
""",
    ["PUBG"] = """
[ScalabilityGroups]
sg.ResolutionQuality=100.000000
sg.ViewDistanceQuality=3
sg.AntiAliasingQuality=3
sg.ShadowQuality=3
sg.PostProcessQuality=3
sg.TextureQuality=3
sg.EffectsQuality=3
sg.FoliageQuality=3
sg.ShadingQuality=3

[/Script/Engine.GameUserSettings]
bUseVSync=True
ResolutionSizeX=1920
ResolutionSizeY=1080
LastUserConfirmedResolutionSizeX=1920
LastUserConfirmedResolutionSizeY=1080
WindowMode=0
FrameRateLimit=0.000000
bMotionBlur=True
""",
    ["Fortnite"] = """
[ScalabilityGroups]
sg.ResolutionQuality=100.000000
sg.ViewDistanceQuality=3
sg.AntiAliasingQuality=3
sg.ShadowQuality=3
sg.PostProcessQuality=3
sg.TextureQuality=3
sg.EffectsQuality=3
sg.FoliageQuality=3
sg.ShadingQuality=3

[/Script/FortniteGame.FortniteGameUserSettings]
bUseVSync=True
bShowGrass=True
bDisableMouseAcceleration=False
NVIDIAReflex=0
bRaytracing=True

[/Script/Engine.GameUserSettings]
ResolutionSizeX=1920
ResolutionSizeY=1080
LastUserConfirmedResolutionSizeX=1920
LastUserConfirmedResolutionSizeY=1080
WindowMode=0
FrameRateLimit=0.000000
""",
    ["Valorant"] = """
[ScalabilityGroups]
sg.ResolutionQuality=100.000000
sg.ViewDistanceQuality=3
sg.AntiAliasingQuality=3
sg.ShadowQuality=3
sg.PostProcessQuality=3
sg.TextureQuality=3
sg.EffectsQuality=3
sg.FoliageQuality=3

[/Script/ShooterGame.ShooterGameUserSettings]
bUseVSync=True
bEnableNvidiaReflex=False
bEnableNvidiaReflexBoost=False

[/Script/Engine.GameUserSettings]
ResolutionSizeX=1920
ResolutionSizeY=1080
LastUserConfirmedResolutionSizeX=1920
LastUserConfirmedResolutionSizeY=1080
WindowMode=0
""",

    // Formato Windows-INI con cabecera de sección — Overwatch 2 usa [Render.13].
    ["Overwatch2"] = """
[Render.13]
FrameRateCap = "60"
ShowFPSCounter = "0"
UseCustomFrameRates = "0"
VSync = "1"
ReflexMode = "0"
ReducedBuffering = "0"
""",
  };

  /// <summary>
  /// Devuelve la plantilla para un juego del catálogo, o null si no está
  /// documentada. La búsqueda es indiferente a mayúsculas.
  /// </summary>
  public static string? For(string gameId)
    => Templates.TryGetValue(gameId, out var template) ? template : null;
}
