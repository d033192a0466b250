/*
 * Builds the Raw Input device list for the diagnostic command. ReadDeviceList fetches the handles
 * through the count-then-fill call pattern. Each handle is then described by its type name, its
 * path (or its handle in hex when the path is empty) and the product name from the catalog's
 * helpers.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Ejecución real del comando de diagnóstico: enumera los dispositivos Raw
/// Input actuales con su tipo, su ruta y su nombre de producto.
/// </summary>
public static class Win32RawDeviceLister
{
    // Si la lista cambia entre la consulta del tamaño y la lectura, la llamada
    // falla con ERROR_INSUFFICIENT_BUFFER y se repite.
    private const int MaxAttempts = 3;

    public static IReadOnlyList<RawDeviceListEntry> List()
    {
        var entries = new List<RawDeviceListEntry>();
        foreach (var device in ReadDeviceList())
        {
            var path = Win32RawDeviceCatalog.ReadDevicePath(device.hDevice);
            var productName = path.Length > 0 ? Win32RawDeviceCatalog.ReadProductName(path) : null;

            entries.Add(new RawDeviceListEntry(
                Type: TypeName(device.dwType),
                Path: path.Length > 0 ? path : $"0x{device.hDevice.ToInt64():X}",
                Product: productName));
        }

        return entries;
    }

    private static RawInputNative.RAWINPUTDEVICELIST[] ReadDeviceList()
    {
        // The entry size is passed on every call so that the API can check the struct layout.
        var entrySize = (uint)Marshal.SizeOf<RawInputNative.RAWINPUTDEVICELIST>();

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            uint count = 0;
            // A null array asks only for the number of devices, returned in count.
            if (RawInputNative.GetRawInputDeviceList(null, ref count, entrySize) == uint.MaxValue)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "GetRawInputDeviceList no pudo contar los dispositivos.");
            }

            var list = new RawInputNative.RAWINPUTDEVICELIST[count];
            var read = RawInputNative.GetRawInputDeviceList(list, ref count, entrySize);

            if (read != uint.MaxValue)
            {
                // Only the first read entries are copied, because the fill call can return fewer
                // than were allocated.
                return list.AsSpan(0, (int)read).ToArray();
            }

            var error = Marshal.GetLastWin32Error();
            // Any error other than a buffer that is too small is thrown at once and not retried.
            if (error != RawInputNative.ErrorInsufficientBuffer)
            {
                throw new Win32Exception(error, "GetRawInputDeviceList falló.");
            }
        }

        // Reached only when all three attempts failed because the buffer was too small.
        throw new InvalidOperationException("La lista de dispositivos Raw Input cambió durante la lectura; repite el comando.");
    }

    /// <summary>
    /// Any type outside mouse, keyboard and HID is listed as "Otro".
    /// </summary>
    private static string TypeName(uint type) => type switch
    {
        RawInputNative.RimTypeMouse => "Ratón",
        RawInputNative.RimTypeKeyboard => "Teclado",
        RawInputNative.RimTypeHid => "HID",
        _ => "Otro",
    };
}
