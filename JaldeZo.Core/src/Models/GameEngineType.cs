/*
 * Engine kinds numbered 0 to 9, followed by aliases that reuse those values.
 */
namespace JaldeZo.Core.Models;

public enum GameEngineType
{
    UnrealEngine4 = 0,
    UnrealEngine5 = 1,
    ReEngine = 2,
    MtFramework = 3,
    RedEngine4 = 4,
    Dantelion = 5,
    Unity = 6,
    Source2 = 7,
    Custom = 8,
    CapcomDragonsDogma = 9,
    CapcomREEngine = ReEngine,
    RedEngine = RedEngine4,
    /// <summary>
    /// Both this and HavokVision equal Dantelion.
    /// </summary>
    FromSoftwareDantelion = Dantelion,
    HavokVision = Dantelion,
    Unreal5 = UnrealEngine5,
    UnityIL2CPP = Unity,
}
