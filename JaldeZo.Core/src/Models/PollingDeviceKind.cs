namespace JaldeZo.Core.Models;

/// <summary>Which physical device class a polling report describes.</summary>
public enum PollingDeviceKind
{
    /// <summary>
    /// Mouse is 0, the default device kind.
    /// </summary>
    Mouse = 0,
    Gamepad = 1,
}
