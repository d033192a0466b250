/*
 * Wraps the native calls used to reach DXGI behind IDxgiInterop: finding the CreateDXGIFactory1
 * export in a loaded module and passing QueryInterface and Release through to the runtime's COM
 * helpers. Before the export lookup, VirtualQuery checks that the module handle lands in committed
 * image memory, so an arbitrary pointer is refused with false. The vtable slot constants and the
 * output-description struct give positions and layout for COM calls made through raw pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

internal sealed partial class NativeDxgiInterop : IDxgiInterop
{
    /// <summary>
    /// One shared instance; it holds no state.
    /// </summary>
    public static readonly NativeDxgiInterop Instance = new();

    private const uint MemCommit = 0x1000;
    private const uint MemImage = 0x1000000;

    // DXGI_FEATURE_PRESENT_ALLOW_TEARING.
    private const uint DxgiFeaturePresentAllowTearing = 0;

    // COM vtable slots. IUnknown occupies 0-2.
    private const int SlotFactory1EnumAdapters1 = 12;
    /// <summary>
    /// Each slot is an index into an object's function-pointer table, so a wrong value would call a
    /// different method.
    /// </summary>
    private const int SlotFactory5CheckFeatureSupport = 28;
    private const int SlotAdapter1EnumOutputs = 7;
    private const int SlotOutput6GetDesc1 = 27;

    /// <summary>
    /// Returns false with a zero pointer on non-Windows hosts or when the handle fails the image
    /// check; otherwise the result is TryGetExport's.
    /// </summary>
    public bool TryGetCreateDxgiFactory1(nint module, out nint createFactory1Ptr)
    {
        createFactory1Ptr = nint.Zero;
        if (!OperatingSystem.IsWindows() || !IsMappedImageModule(module))
        {
            return false;
        }

        return NativeLibrary.TryGetExport(module, "CreateDXGIFactory1", out createFactory1Ptr);
    }

    /// <summary>
    /// Explicit interface members forward to the class's own methods, so both call paths share one
    /// implementation.
    /// </summary>
    int IDxgiInterop.CreateDxgiFactory1(nint createFactory1Ptr, in Guid iid, out nint factory1Ptr)
        => CreateDxgiFactory1(createFactory1Ptr, iid, out factory1Ptr);

    int IDxgiInterop.QueryInterface(nint comPtr, in Guid iid, out nint queriedPtr)
        => QueryInterface(comPtr, iid, out queriedPtr);

    /// <summary>
    /// Returns the HRESULT from Marshal.QueryInterface; queriedPtr carries a reference the caller
    /// must Release.
    /// </summary>
    public int QueryInterface(nint comPtr, in Guid iid, out nint queriedPtr)
        => Marshal.QueryInterface(comPtr, iid, out queriedPtr);

    /// <summary>
    /// Returns the new reference count from Marshal.Release.
    /// </summary>
    public int Release(nint comPtr)
        => Marshal.Release(comPtr);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe nuint VirtualQuery(
        nint lpAddress,
        out MEMORY_BASIC_INFORMATION lpBuffer,
        nuint dwLength);

    // A module handle is only trusted when it points at committed image memory.
    private static unsafe bool IsMappedImageModule(nint module)
    {
        if (module == nint.Zero)
        {
            return false;
        }

        MEMORY_BASIC_INFORMATION memoryInfo;
        // VirtualQuery returns the bytes written, and zero means the query failed, so State and
        // Type are read only when it is nonzero.
        var returned = VirtualQuery(module, out memoryInfo, (nuint)sizeof(MEMORY_BASIC_INFORMATION));
        return (nint)returned != 0
            && memoryInfo.State == MemCommit
            && memoryInfo.Type == MemImage;
    }

    /// <summary>
    /// Sequential by default; DeviceName is a 32-character UTF-16 inline buffer, and field order
    /// must match the native description exactly.
    /// </summary>
    private unsafe struct DXGI_OUTPUT_DESC1
    {
        public fixed char DeviceName[32];
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
        public uint BitsPerColor;
        public int ColorSpace;
        public float RedPrimary0;
        public float RedPrimary1;
        public float GreenPrimary0;
        public float GreenPrimary1;
        public float BluePrimary0;
        public float BluePrimary1;
        public float WhitePoint0;
        public float WhitePoint1;
        public float MinLuminance;
        public float MaxLuminance;
        public float MaxFullFrameLuminance;
    }

    /// <summary>
    /// Field order mirrors the native structure, and its managed size is what the query is told to
    /// fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }
}
