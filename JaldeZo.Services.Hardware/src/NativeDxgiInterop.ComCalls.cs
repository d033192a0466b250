namespace JaldeZo.Services.Hardware;

/// <summary>
/// The COM calls of <see cref="NativeDxgiInterop"/>: each one goes through the interface's
/// vtable slot (or the exported factory function) as an unmanaged function pointer.
/// </summary>
internal sealed partial class NativeDxgiInterop
{
    public unsafe int CreateDxgiFactory1(nint createFactory1Ptr, in Guid iid, out nint factory1Ptr)
    {
        var riid = iid;
        nint factory = 0;
        var hr = ((delegate* unmanaged[Stdcall]<Guid*, nint*, int>)createFactory1Ptr)(&riid, &factory);
        factory1Ptr = factory;
        return hr;
    }

    public unsafe int CheckFeatureSupportAllowTearing(nint factory5Ptr, out int allowTearing)
    {
        var value = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, void*, uint, int>)Slot(factory5Ptr, SlotFactory5CheckFeatureSupport))(
            factory5Ptr, DxgiFeaturePresentAllowTearing, &value, sizeof(int));
        allowTearing = value;
        return hr;
    }

    public unsafe int EnumAdapters1(nint factory1Ptr, uint index, out nint adapter1Ptr)
    {
        nint adapter = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory1Ptr, SlotFactory1EnumAdapters1))(factory1Ptr, index, &adapter);
        adapter1Ptr = adapter;
        return hr;
    }

    public unsafe int EnumOutputs(nint adapter1Ptr, uint index, out nint outputPtr)
    {
        nint output = 0;
        var hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(adapter1Ptr, SlotAdapter1EnumOutputs))(adapter1Ptr, index, &output);
        outputPtr = output;
        return hr;
    }

    public unsafe int GetOutputDesc1(nint output6Ptr, out DxgiOutputDesc1Data desc)
    {
        DXGI_OUTPUT_DESC1 native;
        var hr = ((delegate* unmanaged[Stdcall]<nint, DXGI_OUTPUT_DESC1*, int>)Slot(output6Ptr, SlotOutput6GetDesc1))(output6Ptr, &native);
        desc = hr < 0
            ? default
            : new DxgiOutputDesc1Data(new string(native.DeviceName), native.AttachedToDesktop != 0, native.ColorSpace);
        return hr;
    }

    private static unsafe nint Slot(nint comPtr, int slot) => (*(nint**)comPtr)[slot];
}
