using System;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Source of the keyboard <b>timing</b> settings the user configured in Windows (<c>SPI_GETKEYBOARDDELAY</c>
/// / <c>SPI_GETKEYBOARDSPEED</c>). Isolated behind an interface — like <see cref="IRawDeviceCatalog"/>,
/// <see cref="IXInputApi"/> and <see cref="IDisplayNativeSource"/> — so the keyboard capability runs on tests
/// with no real Windows settings.
/// </summary>
public interface IKeyboardNativeSource
{
    /// <summary>
    /// Repeat <b>delay</b> and <b>rate</b> the user configured in Windows, as raw <c>SPI_GETKEYBOARDDELAY</c>
    /// (<c>0</c>…<c>3</c>: ≈250–1000 ms) / <c>SPI_GETKEYBOARDSPEED</c> (<c>0</c>…<c>31</c>: ≈2.5–30/s) values.
    /// </summary>
    System.ValueTuple<int, int> GetKeyboardSettings();
}
