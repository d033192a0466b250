/*
 * Immutable record of the minimum and maximum processor states for AC and DC power.
 */
namespace JaldeZo.Core.Models;

public record ProcessorStateCap
{
    public int MinStateAc { get; init; }
    public int MaxStateAc { get; init; }
    public int MinStateDc { get; init; }
    public int MaxStateDc { get; init; }

    /// <summary>
    /// The AC value wins when positive, otherwise DC is used: MaxStateAc 0 with MaxStateDc 80 gives
    /// 80. MinState follows the same rule.
    /// </summary>
    public int MaxState => MaxStateAc > 0 ? MaxStateAc : MaxStateDc;
    public int MinState => MinStateAc > 0 ? MinStateAc : MinStateDc;
}
