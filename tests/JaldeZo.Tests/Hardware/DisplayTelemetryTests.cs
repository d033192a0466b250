using JaldeZo.Services.Hardware;

namespace JaldeZo.Tests.Hardware;

/// <summary>
/// Tests the capability probe and the display service with fakes. The Dxgi fake hands out small
/// fixed numbers as COM pointers and counts each one still held. The probe test checks that HDR is
/// found on the named output and that every pointer and the loaded module are released. The service
/// test checks which of two displays is returned as primary and that its fields come through
/// unchanged.
/// </summary>
public sealed class DisplayTelemetryTests
{
    /// <summary>
    /// The failure code the fake returns once an adapter or output index is past the only entry.
    /// </summary>
    private const int NotFound = unchecked((int)0x887A0002);

    /// <summary>One adapter with one desktop output named \\.\DISPLAY1 in the HDR10 colour space, tearing allowed.</summary>
    private sealed class Dxgi : IDxgiInterop
    {
        /// <summary>
        /// Pointers handed out minus releases; after a probe it must be back to 0.
        /// </summary>
        public int Open { get; private set; }

        /// <summary>
        /// Always reports the factory function as found, at pointer 9.
        /// </summary>
        public bool TryGetCreateDxgiFactory1(nint module, out nint createFactory1Ptr) => (createFactory1Ptr = 9) != 0;

        public int CreateDxgiFactory1(nint createFactory1Ptr, in Guid iid, out nint factory1Ptr) => Give(2, out factory1Ptr);

        /// <summary>
        /// Querying the factory pointer 2 gives 3; any other pointer gives 6.
        /// </summary>
        public int QueryInterface(nint comPtr, in Guid iid, out nint queriedPtr) => Give(comPtr == 2 ? 3 : 6, out queriedPtr);

        public int CheckFeatureSupportAllowTearing(nint factory5Ptr, out int allowTearing) => allowTearing = 1;

        /// <summary>
        /// Index 0 is the only adapter, and EnumOutputs below likewise has only output 0, which
        /// ends each enumeration at index 1.
        /// </summary>
        public int EnumAdapters1(nint factory1Ptr, uint index, out nint adapter1Ptr) => index == 0 ? Give(4, out adapter1Ptr) : Missing(out adapter1Ptr);

        public int EnumOutputs(nint adapter1Ptr, uint index, out nint outputPtr) => index == 0 ? Give(5, out outputPtr) : Missing(out outputPtr);

        public int GetOutputDesc1(nint output6Ptr, out DxgiOutputDesc1Data desc)
        {
            // Every output reports the name \\.\DISPLAY1, with its flag true and the HDR10
            // colour-space constant.
            desc = new DxgiOutputDesc1Data(@"\\.\DISPLAY1", true, DxgiCapabilityProbe.DxgiColorSpaceRgbFullG2084NoneP2020);
            return 0;
        }

        public int Release(nint comPtr) => --Open;

        private int Give(nint value, out nint pointer)
        {
            Open++;
            pointer = value;
            return 0;
        }

        private static int Missing(out nint pointer)
        {
            pointer = 0;
            return NotFound;
        }
    }

    private sealed class NoDisplayConfig : IDisplayConfigSource
    {
        /// <summary>
        /// The display configuration never gives an HDR answer, so any HDR found comes from the
        /// fake's output data.
        /// </summary>
        public bool TryGetHdrState(string deviceName, out bool isHdrEnabled) => isHdrEnabled = false;
    }

    private sealed class Source(params RawDisplayDeviceMode[] displays) : IDisplayNativeSource
    {
        public IReadOnlyList<RawDisplayDeviceMode> EnumerateDisplays() => displays;
    }

    [Fact]
    public void CapabilityProbeFindsHdrOnTheMatchingOutputAndVrrAndReleasesEverything()
    {
        var dxgi = new Dxgi();
        var freed = 0;

        // The loader returns module handle 1, and the free callback counts its calls. The name is
        // given in lower case yet is expected to match \\.\DISPLAY1.
        var (hdr, vrr) = DxgiCapabilityProbe.ProbeCapabilities(@"\\.\display1", _ => 1, _ => ++freed > 0, dxgi, new NoDisplayConfig());

        Assert.True(hdr);
        Assert.Equal(DxgiCapabilityProbe.VrrCapableLabel, vrr);
        // Every pointer handed out was released, and the module was freed exactly once.
        Assert.Equal((0, 1), (dxgi.Open, freed));
        // No output is named \\.\DISPLAY2, so HDR is expected to be false there.
        Assert.False(DxgiCapabilityProbe.ProbeCapabilities(@"\\.\DISPLAY2", _ => 1, _ => true, new Dxgi(), new NoDisplayConfig()).Hdr);
    }

    [Fact]
    public async Task PrimaryDisplayKeepsItsHdrAndVrrAnswers()
    {
        // The expected primary display is listed second, so the service must choose by the
        // entries' flags rather than take the first one.
        var service = new DisplayTelemetryService(new Source(
            new RawDisplayDeviceMode(@"\\.\DISPLAY2", "Dell", 1920, 1080, 60, 60, 32, false, false, DxgiCapabilityProbe.VrrNoneLabel),
            new RawDisplayDeviceMode(@"\\.\DISPLAY1", "LG", 2560, 1440, 144, 165, 32, true, true, DxgiCapabilityProbe.VrrCapableLabel)));

        var primary = await service.GetPrimaryDisplayAsync();

        Assert.Equal(("LG", 144d, 165d, true, DxgiCapabilityProbe.VrrCapableLabel), (primary!.FriendlyName, primary.RefreshRateHz, primary.MaxRefreshRateHz, primary.IsHdrEnabled, primary.VrrTechnology));
    }
}
