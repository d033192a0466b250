/*
 * Wraps XInputGetState and XInputGetCapabilities, reducing the state to its packet number and the
 * capabilities to a wireless flag. Each call first tries xinput1_4.dll, and on
 * DllNotFoundException tries xinput9_1_0.dll. If both are missing it returns the not-connected
 * code with zeroed output. Native return codes pass through unchanged, and only
 * DllNotFoundException is caught.
 */
using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Ruta nativa real a XInput: <c>XInputGetState</c> documentada por
/// Microsoft, no lectura ciega de memoria. Se prueba XInput 1.4 y se cae a
/// 9.1.0; si no hay ninguna, XInput simplemente queda desactivado. El fallo
/// de API se comunica por código de retorno, nunca por excepción.
/// </summary>
public sealed class Win32XInputApi : IXInputApi
{
    /// <summary>
    /// Returning this code when no DLL exists lets callers treat a missing XInput like an absent
    /// controller.
    /// </summary>
    private const uint ErrorDeviceNotConnected = 1167;
    /// <summary>
    /// This bit in the capability flags marks a wireless controller.
    /// </summary>
    private const ushort CapsFlagWireless = 0x0002;

    #pragma warning disable SYSLIB1054 // DllImport es intencionado por compatibilidad con 9.1.0.
    /// <summary>
    /// Each pair imports the same entry point from different DLLs; the DLL loads at the first call,
    /// so a missing one throws there.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState910(uint dwUserIndex, out XINPUT_STATE pState);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetCapabilities")]
    private static extern uint XInputGetCapabilities14(uint dwUserIndex, uint dwFlags, out XINPUT_CAPABILITIES pCapabilities);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetCapabilities")]
    private static extern uint XInputGetCapabilities910(uint dwUserIndex, uint dwFlags, out XINPUT_CAPABILITIES pCapabilities);
    #pragma warning restore SYSLIB1054

    public uint GetState(uint userIndex, out uint packetNumber)
    {
        uint result;

        try
        {
            // The packet number is copied whatever the result, so callers must check the return
            // code before using it.
            result = XInputGetState14(userIndex, out var state);
            packetNumber = state.dwPacketNumber;
            return result;
        }
        catch (DllNotFoundException)
        {
            // A missing xinput1_4.dll sends every call to 9.1.0; the first import is retried and
            // fails each time.
            result = TryGetState910(userIndex, out var state910);
            packetNumber = state910.dwPacketNumber;
            return result;
        }
    }

    public uint GetCapabilities(uint userIndex, out bool isWireless)
    {
        uint result;

        try
        {
            // Flags 0 applies no device-type filter to the query.
            result = XInputGetCapabilities14(userIndex, 0, out var caps);
            isWireless = (caps.Flags & CapsFlagWireless) != 0;
            return result;
        }
        catch (DllNotFoundException)
        {
            result = TryGetCaps910(userIndex, out var caps910);
            isWireless = (caps910.Flags & CapsFlagWireless) != 0;
            return result;
        }
    }

    private static uint TryGetState910(uint userIndex, out XINPUT_STATE state)
    {
        try
        {
            return XInputGetState910(userIndex, out state);
        }
        catch (DllNotFoundException)
        {
            // The default state yields packet number 0.
            state = default;
            return ErrorDeviceNotConnected; // Sin ninguna DLL XInput no hay nada que muestrear.
        }
    }

    private static uint TryGetCaps910(uint userIndex, out XINPUT_CAPABILITIES caps)
    {
        try
        {
            return XInputGetCapabilities910(userIndex, 0, out caps);
        }
        catch (DllNotFoundException)
        {
            caps = default;
            return ErrorDeviceNotConnected;
        }
    }

    // Diseños nativos de XInput; XINPUT_STATE ocupa 16 bytes.

    private struct XINPUT_STATE
    {
        /// <summary>
        /// XInput changes this number when the controller state changes, so a steady number means
        /// no new input.
        /// </summary>
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    /// <summary>
    /// Field order and sizes must match the native struct, because the out parameter is filled byte
    /// for byte.
    /// </summary>
    private struct XINPUT_CAPABILITIES
    {
        public byte Type;
        public byte SubType;
        public ushort Flags;
        public XINPUT_GAMEPAD Gamepad;
        public ushort VibrationLeft;
        public ushort VibrationRight;
    }
}
