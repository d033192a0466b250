namespace JaldeZo.Core.Models;

/// <summary>
/// How a polling rate was measured. The distinction matters for game-specific truth:
/// HID/Raw Input can tell you what the device/driver reports; a game may cap its own tick rate.
/// </summary>
public enum MeasurementSource
{
    /// <summary>Nothing measured.</summary>
    None = 0,
    RawInputFallback = RawInputHid,

    /// <summary>
    /// Raw Input mouse polling. Tells you the <em>device/driver</em> rate, not what a game consumes.
    /// </summary>
    RawInputMouse = 1,

    /// <summary>
    /// HID report cadence observed for a chosen Usage Page/Usage.
    /// </summary>
    RawInputHid = 2,

    /// <summary>
    /// XInput estimate. A synthetic gamepad polling anchor, not true hardware polling.
    /// </summary>
    XInputEstimate = 3,
    RawInput = RawInputMouse,
    XInputEstimated = XInputEstimate,
}

/// <summary>
/// Why a motion capture was classified a particular way.
/// </summary>
public enum MotionPattern
{
    /// <summary>
    /// Motion was classified but no specific cause was flagged.
    /// </summary>
    Unknown = 0,
    PointerAbsolute = Absolute,
    Event = SlowMovement,
    Continuous = LowPollingRate,

    /// <summary>
    /// The movement is physically too slow (or the mouse too inactive) for the effective-rate
    /// estimate to carry any weight.
    /// </summary>
    SlowMovement = 1,

    /// <summary>
    /// Real, fast input arrived too slowly — evidence of low polling.
    /// </summary>
    LowPollingRate = 2,

    /// <summary>
    /// A plausible low rate, but aliasing is not proven.
    /// </summary>
    Ambiguous = 3,

    /// <summary>
    /// An absolute touch/tablet cursor surface was used. This is a valid non-mouse
    /// input method, not relative mouse-motion polling evidence.
    /// </summary>
    Absolute = 4,
}
