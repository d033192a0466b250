namespace JaldeZo.Services.Hardware;

/// <summary>
/// The XInput API this probe consumes (<c>XInputGetState</c>/<c>XInputGetCapabilities</c>).
/// Isolated so its logic is testable with no attached pad. <c>uint</c> results are Win32
/// error codes.
/// </summary>
public interface IXInputApi
{
    /// <summary>
    /// A zero result means success; packetNumber changes only when the pad state changes.
    /// </summary>
    uint GetState(uint userIndex, out uint packetNumber);

    uint GetCapabilities(uint userIndex, out bool isWireless);
}
