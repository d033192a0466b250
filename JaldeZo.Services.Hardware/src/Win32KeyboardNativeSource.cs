using System.Runtime.InteropServices;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Lee el retardo y la velocidad de repetición del teclado configurados en Windows
/// (<c>SystemParametersInfo</c>). Un valor que no se pudo leer queda a 0.
/// </summary>
public sealed class Win32KeyboardNativeSource : IKeyboardNativeSource
{
    private const uint SpiGetKeyboardSpeed = 0x000A;
    private const uint SpiGetKeyboardDelay = 0x0016;

    public (int, int) GetKeyboardSettings()
    {
        if (!OperatingSystem.IsWindows()) return (0, 0);
        SystemParametersInfo(SpiGetKeyboardDelay, 0, out var delay, 0);
        SystemParametersInfo(SpiGetKeyboardSpeed, 0, out var speed, 0);
        return (delay, speed);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);
}
