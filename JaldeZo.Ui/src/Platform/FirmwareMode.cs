using System.Runtime.InteropServices;

namespace JaldeZo.Ui.Platform;

/// <summary>Modo de arranque del firmware (UEFI o BIOS heredada), leído de Windows.</summary>
public static class FirmwareMode
{
    private const int FirmwareTypeBios = 1;
    private const int FirmwareTypeUefi = 2;

    /// <summary>Texto del modo de arranque para la ficha de hardware.</summary>
    public static string Current()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Modo de arranque N/D";
        }

        try
        {
            if (GetFirmwareType(out var type))
            {
                return type switch
                {
                    FirmwareTypeUefi => "Modo UEFI",
                    FirmwareTypeBios => "Modo BIOS heredado (Legacy)",
                    _ => "Modo de arranque N/D",
                };
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return "Modo de arranque N/D";
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out int firmwareType);
}
