/*
 * Lists the Windows display adapters that are attached to the desktop, using user32, and builds
 * one RawDisplayDeviceMode for each from its current mode. Each entry gets the monitor's name, the
 * highest refresh rate offered at the current resolution, the primary flag, and the HDR and VRR
 * flags returned by DxgiCapabilityProbe. The probe receives load and free delegates built on
 * NativeLibrary. Adapters are walked by rising index until EnumDisplayDevices rejects one.
 * Adapters that are detached, or whose current mode can't be read, are left out.
 */
using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Enumera las pantallas conectadas al escritorio con <c>EnumDisplayDevices</c> y
/// <c>EnumDisplaySettings</c> (modo actual y el mayor refresco de la resolución actual) y les
/// añade HDR y VRR con <see cref="DxgiCapabilityProbe"/>. Fuera de Windows no hay pantallas.
/// </summary>
public sealed class Win32DisplayNativeSource : IDisplayNativeSource
{
    /// <summary>
    /// In Win32, mode index -1 asks EnumDisplaySettings for the active mode instead of an entry
    /// from the driver's mode list.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    /// <summary>
    /// These are the Win32 StateFlags bits for "attached to desktop" and "primary device", tested
    /// with a bitwise AND against each adapter.
    /// </summary>
    private const uint AttachedToDesktop = 0x00000001;
    private const uint PrimaryDevice = 0x00000004;

    public IReadOnlyList<RawDisplayDeviceMode> EnumerateDisplays()
    {
        var displays = new List<RawDisplayDeviceMode>();
        // Outside Windows the list comes back empty, so callers need no platform check of their
        // own.
        if (!OperatingSystem.IsWindows()) return displays;

        var adapter = NewDisplayDevice();
        // Passing null as the device name enumerates adapters rather than monitors. The loop's
        // update step rebuilds the struct so that every call starts with cb set and no strings
        // left over from the previous adapter.
        for (uint index = 0; EnumDisplayDevices(null, index, ref adapter, 0); index++, adapter = NewDisplayDevice())
        {
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var current = NewDevMode();
            // When the current mode can't be read, the adapter is skipped before the HDR/VRR probe
            // runs.
            if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref current)) continue;

            var (hdr, vrr) = DxgiCapabilityProbe.ProbeCapabilities(adapter.DeviceName, LoadLibrary, FreeLibrary);
            // Width, height and bit depth arrive as uint and are cast to int. The current refresh
            // rate and the maximum refresh rate are reported separately.
            displays.Add(new RawDisplayDeviceMode(
                adapter.DeviceName,
                MonitorName(adapter),
                (int)current.dmPelsWidth,
                (int)current.dmPelsHeight,
                current.dmDisplayFrequency,
                MaxRefresh(adapter.DeviceName, current),
                (int)current.dmBitsPerPel,
                (adapter.StateFlags & PrimaryDevice) != 0,
                hdr,
                vrr));
        }

        return displays;
    }

    // The monitor attached to the adapter output names the display; the adapter name is the fallback.
    private static string MonitorName(DISPLAY_DEVICE adapter)
    {
        var monitor = NewDisplayDevice();
        // With an adapter name and index 0, EnumDisplayDevices returns the first monitor on that
        // output. If the call fails or the monitor's DeviceString is blank, the adapter's own
        // DeviceString is used.
        return EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) && !string.IsNullOrWhiteSpace(monitor.DeviceString)
            ? monitor.DeviceString
            : adapter.DeviceString;
    }

    // Highest refresh rate among the modes with the current resolution.
    private static double MaxRefresh(string deviceName, DEVMODE current)
    {
        // Starting from the current frequency means the result is never lower than it, even when
        // no listed mode matches the resolution.
        double max = current.dmDisplayFrequency;
        var mode = NewDevMode();
        // Example: the current mode is 1920x1080 at 60 Hz and the listed modes are 1920x1080@60,
        // 1920x1080@144 and 2560x1440@165. Only the first two match the resolution, so the result
        // is 144.
        for (var index = 0; EnumDisplaySettings(deviceName, index, ref mode); index++)
        {
            if (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight)
                max = Math.Max(max, mode.dmDisplayFrequency);
        }
        return max;
    }

    /// <summary>
    /// A library that fails to load is reported as nint.Zero instead of throwing.
    /// </summary>
    private static nint LoadLibrary(string name) => NativeLibrary.TryLoad(name, out var handle) ? handle : nint.Zero;

    /// <summary>
    /// Always reports true once NativeLibrary.Free has returned.
    /// </summary>
    private static bool FreeLibrary(nint handle)
    {
        NativeLibrary.Free(handle);
        return true;
    }

    /// <summary>
    /// cb must hold the struct size before each EnumDisplayDevices call, because Win32 reads it to
    /// know which layout it was given.
    /// </summary>
    private static DISPLAY_DEVICE NewDisplayDevice() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };

    /// <summary>
    /// dmSize is set the same way, and dmDriverExtra stays 0, so no driver-private data follows the
    /// struct.
    /// </summary>
    private static DEVMODE NewDevMode() => new() { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

    /// <summary>
    /// Field order and the fixed string sizes must match the native DISPLAY_DEVICEW layout, or
    /// marshaling reads misaligned data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Mirrors DEVMODEW, with the union laid out in its display variant (position, orientation,
    /// fixed output) instead of the printer fields. The order must stay exactly as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }
}
