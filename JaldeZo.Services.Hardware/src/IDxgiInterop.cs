namespace JaldeZo.Services.Hardware;

/// <summary>
/// The DXGI calls the display probes consume: factory creation, interface queries, the tearing
/// feature check, adapter/output enumeration and output descriptions. Isolated behind an
/// interface — like <see cref="IDisplayNativeSource"/> — so its consumers run on tests with no
/// real graphics adapter. <c>int</c> results are HRESULTs.
/// </summary>
internal interface IDxgiInterop
{
    /// <summary>
    /// Returns false when the module does not export CreateDXGIFactory1, so callers can skip DXGI
    /// instead of failing.
    /// </summary>
    bool TryGetCreateDxgiFactory1(nint module, out nint createFactory1Ptr);

    int CreateDxgiFactory1(nint createFactory1Ptr, in System.Guid iid, out nint factory1Ptr);

    int QueryInterface(nint comPtr, in System.Guid iid, out nint queriedPtr);

    int CheckFeatureSupportAllowTearing(nint factory5Ptr, out int allowTearing);

    /// <summary>
    /// Index-based enumeration: callers raise the index until a failing HRESULT signals the end of
    /// the list.
    /// </summary>
    int EnumAdapters1(nint factory1Ptr, uint index, out nint adapter1Ptr);

    int EnumOutputs(nint adapter1Ptr, uint index, out nint outputPtr);

    int GetOutputDesc1(nint output6Ptr, out DxgiOutputDesc1Data desc);

    /// <summary>
    /// Each non-zero interface pointer obtained through these calls needs a matching Release.
    /// </summary>
    int Release(nint comPtr);
}
