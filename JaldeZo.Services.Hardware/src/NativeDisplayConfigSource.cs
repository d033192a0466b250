/*
 * Reports whether HDR is on for one display, found by its GDI device name, by walking the active
 * paths of the Windows display topology. TryGetHdrState sizes and fills the path and mode arrays,
 * then asks DisplayConfigGetDeviceInfo for each path's source name until one matches the requested
 * name. For the matching path it queries that path's target for color state, trying the newer
 * advanced-color request first and falling back to the older one. The private structs mirror the
 * native layouts field for field, because the API reads and writes them as raw memory. Any failure
 * ends in false with isHdrEnabled left false.
 */
using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

internal sealed class NativeDisplayConfigSource : IDisplayConfigSource
{
    /// <summary>
    /// One shared stateless instance; each call queries the live topology again.
    /// </summary>
    public static readonly NativeDisplayConfigSource Instance = new();

    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    private const uint QdcOnlyActivePaths = 2;
    private const int DisplayConfigDeviceInfoGetSourceName = 1;
    private const int DisplayConfigDeviceInfoGetAdvancedColorInfo = 9;
    private const int DisplayConfigDeviceInfoGetAdvancedColorInfo2 = 15;
    
    // Advanced color modes
    private const int DisplayConfigAdvancedColorModeHdr = 2; // Represented as 2 in AdvancedColorMode enum

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        nint currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2 requestPacket);

    /// <summary>
    /// True only when a path matched and one color query succeeded; isHdrEnabled then holds the
    /// answer, otherwise it stays false.
    /// </summary>
    public bool TryGetHdrState(string deviceName, out bool isHdrEnabled)
    {
        isHdrEnabled = false;

        // Non-Windows hosts and blank names return false without calling into user32.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(deviceName))
        {
            return false;
        }

        try
        {
            // Trimmed once here; the source name is trimmed at comparison time too, so stray
            // whitespace on either side does not block a match.
            var targetDeviceName = deviceName.Trim();

            // Retry loop in case topology changed during buffer size determination
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Zero active paths means there is nothing to match, so this returns false rather
                // than querying empty arrays.
                if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var numPaths, out var numModes) != ErrorSuccess || numPaths == 0)
                {
                    return false;
                }

                var paths = new DISPLAYCONFIG_PATH_INFO[numPaths];
                var modes = new DISPLAYCONFIG_MODE_INFO[Math.Max(1u, numModes)]; // Ensure at least 1

                // QueryDisplayConfig rewrites numPaths and numModes to the counts it actually
                // filled, and the topology-id argument is passed as zero.
                int error = QueryDisplayConfig(QdcOnlyActivePaths, ref numPaths, paths, ref numModes, modes, nint.Zero);
                // The topology grew between the size query and this call, so the arrays are
                // re-sized on the next attempt; after three such attempts the loop ends and the
                // method returns false.
                if (error == ErrorInsufficientBuffer)
                {
                    continue; // Re-query
                }

                if (error != ErrorSuccess)
                {
                    return false;
                }

                // numPaths now holds the filled count, so only valid entries are scanned.
                for (int i = 0; i < numPaths; i++)
                {
                    // The source name is keyed by the path's source adapter and id, and the
                    // header's type and size tell the API which request struct it was given.
                    var sourceNameRequest = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
                    {
                        header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                        {
                            type = DisplayConfigDeviceInfoGetSourceName,
                            size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                            adapterId = paths[i].sourceInfo.adapterId,
                            id = paths[i].sourceInfo.id
                        },
                        viewGdiDeviceName = string.Empty
                    };

                    // A path whose name query fails is skipped instead of aborting the scan.
                    if (DisplayConfigGetDeviceInfo(ref sourceNameRequest) == ErrorSuccess)
                    {
                        var viewGdiDeviceName = sourceNameRequest.viewGdiDeviceName?.Trim();
                        // Ordinal, case-insensitive match, so names differing only in letter case
                        // still match.
                        if (string.Equals(viewGdiDeviceName, targetDeviceName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Found the matching output. Now check HDR state.
                            
                            // First, try GET_ADVANCED_COLOR_INFO_2 (Windows 11+)
                            var colorInfo2Request = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2
                            {
                                header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                                {
                                    type = DisplayConfigDeviceInfoGetAdvancedColorInfo2,
                                    size = (uint)Marshal.SizeOf<DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2>(),
                                    adapterId = paths[i].targetInfo.adapterId,
                                    id = paths[i].targetInfo.id
                                }
                            };

                            // Both color queries are keyed by the path's target adapter and id,
                            // not its source.
                            if (DisplayConfigGetDeviceInfo(ref colorInfo2Request) == ErrorSuccess)
                            {
                                // Only the HDR mode counts; any other active mode reports false.
                                isHdrEnabled = colorInfo2Request.activeColorMode == DisplayConfigAdvancedColorModeHdr;
                                return true;
                            }

                            // Fallback to GET_ADVANCED_COLOR_INFO (Windows 10)
                            var colorInfoRequest = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
                            {
                                header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                                {
                                    type = DisplayConfigDeviceInfoGetAdvancedColorInfo,
                                    size = (uint)Marshal.SizeOf<DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO>(),
                                    adapterId = paths[i].targetInfo.adapterId,
                                    id = paths[i].targetInfo.id
                                }
                            };

                            // Reached only when the newer request failed; if this one fails too,
                            // the scan goes on to the remaining paths.
                            if (DisplayConfigGetDeviceInfo(ref colorInfoRequest) == ErrorSuccess)
                            {
                                // HDR is reported when bit 0x2 is set and bit 0x4 is clear: value
                                // 0x2 gives true, 0x6 gives false, 0x0 gives false.
                                bool advancedColorEnabled = (colorInfoRequest.value & 0x2) != 0;
                                bool wideColorEnforced = (colorInfoRequest.value & 0x4) != 0;
                                isHdrEnabled = advancedColorEnabled && !wideColorEnforced;
                                return true;
                            }
                        }
                    }
                }
                // Reached after every filled path was scanned without a match, or when matching
                // paths yielded no successful color query; no further attempt is made.
                return false; // Display device not found in active topology
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        // Reached after three insufficient-buffer attempts or after a caught exception;
        // out-of-memory is rethrown instead of ending here.
        return false;
    }

    /// <summary>
    /// Adapter identifier split into low and high halves, compared only by the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// Common prefix of every device-info request; type selects the query and size must equal the
    /// full request struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    /// <summary>
    /// Unicode marshaling with a 32-character inline buffer, matching the native fixed-size name
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    /// <summary>
    /// value is a bit field read by the fallback branch; the other fields are carried only to keep
    /// the size right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint value;
        public int colorEncoding;
        public uint bitsPerColorChannel;
    }

    /// <summary>
    /// Same layout as the older request plus activeColorMode, so its size differs and the header
    /// size must be taken from this type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint value;
        public int colorEncoding;
        public uint bitsPerColorChannel;
        public int activeColorMode; // AdvancedColorMode enum (0 = SDR, 1 = WCG, 2 = HDR)
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    /// <summary>
    /// Target-side data; only adapterId and id are used, but every field must stay so each path
    /// element has the native size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        public int targetAvailable; // BOOL
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// Array elements are marshaled by position, so the source-then-target-then-flags order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    /// <summary>
    /// The fixed 48-byte block keeps each mode element at its native size so QueryDisplayConfig can
    /// fill the array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
        // Large union covering video/source/target modes; never interpreted by
        // this provider.
        public fixed byte unionData[48];
    }
}
