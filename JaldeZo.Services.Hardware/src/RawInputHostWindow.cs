/*
 * Builds and shows the top-most native window for the polling test: Create centres a 640×360
 * window on the primary screen and adds a static label with the instructions, Present shows it and
 * asks for the foreground. BringToForeground tries progressively stronger steps, checking after
 * each one whether the window really became the foreground window.
 */
namespace JaldeZo.Services.Hardware;

/// <summary>
/// Ventana de la prueba de sondeo: centrada en la pantalla, siempre encima y con las
/// instrucciones para el usuario.
/// </summary>
internal static class RawInputHostWindow
{
    public const int Width = 640;
    public const int Height = 360;
    public const string Title = "JaldeZo PollingProbe: mueve el ratón DENTRO de esta ventana";
    public const string Instructions =
        "Mueve el ratón en círculos rápidos DENTRO de esta ventana.\r\n" +
        "\r\n" +
        "Esta ventana debe seguir en primer plano: no cambies de ventana.\r\n" +
        "\r\n" +
        "Esc o el botón de cerrar de la ventana terminan la prueba.";

    private const int MarginPx = 24;
    private const int TopPx = 60;

    public static nint Create(string className, nint instance)
    {
        // Integer centring, e.g. a 1920×1080 screen gives left (1920-640)/2 = 640 and top
        // (1080-360)/2 = 360; Math.Max keeps the origin at 0 when the screen is smaller than the
        // window.
        var left = Math.Max(0, (RawInputNative.GetSystemMetrics(RawInputNative.SM_CXSCREEN) - Width) / 2);
        var top = Math.Max(0, (RawInputNative.GetSystemMetrics(RawInputNative.SM_CYSCREEN) - Height) / 2);
        var hwnd = RawInputNative.CreateWindowEx(
            RawInputNative.WS_EX_TOPMOST, className, Title,
            RawInputNative.WS_OVERLAPPEDWINDOW,
            left, top, Width, Height, nint.Zero, nint.Zero, instance, nint.Zero);
        // A failed CreateWindowEx returns zero to the caller, and no label is added.
        if (hwnd == nint.Zero) return nint.Zero;

        AddInstructions(hwnd, instance);
        return hwnd;
    }

    /// <summary>
    /// Muestra la ventana e intenta traerla al primer plano. Devuelve si quedó activa.
    /// </summary>
    public static bool Present(nint hwnd)
    {
        RawInputNative.ShowWindow(hwnd, RawInputNative.SW_SHOW);
        return BringToForeground(hwnd);
    }

    internal static bool BringToForeground(nint hwnd)
    {
        if (TryForeground(hwnd)) return true;

        var current = RawInputNative.GetForegroundWindow();
        // With no foreground window the thread id stays 0, which skips the attach below.
        var foregroundThread = current == nint.Zero
            ? 0
            : RawInputNative.GetWindowThreadProcessId(current, out var foregroundProcess);
        var currentThread = RawInputNative.GetCurrentThreadId();
        // Input is attached only to a different thread that exists; attached records success so
        // the finally block detaches only what was attached.
        var attached = foregroundThread != 0 && foregroundThread != currentThread &&
                       RawInputNative.AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            if (TryForeground(hwnd)) return true;

            // Última escala: una pulsación sintética de Alt permite el SetForegroundWindow
            // de un proceso que no tiene el foco.
            const uint KeyUp = 0x0002;
            RawInputNative.keybd_event(RawInputNative.VK_MENU, 0, 0, nuint.Zero);
            RawInputNative.keybd_event(RawInputNative.VK_MENU, 0, KeyUp, nuint.Zero);
            return TryForeground(hwnd);
        }
        finally
        {
            // Detaching in finally runs on every return path, including the early successful one.
            if (attached) RawInputNative.AttachThreadInput(currentThread, foregroundThread, false);
        }
    }

    private static bool TryForeground(nint hwnd)
    {
        RawInputNative.SetForegroundWindow(hwnd);
        RawInputNative.BringWindowToTop(hwnd);
        // Success is judged by the actual foreground window, not by the return values of the two
        // calls above.
        return RawInputNative.GetForegroundWindow() == hwnd;
    }

    /// <summary>
    /// Añade una etiqueta centrada con las instrucciones en el área cliente de la ventana.
    /// </summary>
    private static void AddInstructions(nint hwnd, nint instance)
    {
        // The label is sized from the client area, which is smaller than 640×360 because of the
        // frame; margins leave it client.right - 48 wide.
        if (!RawInputNative.GetClientRect(hwnd, out var client)) return;

        var label = RawInputNative.CreateWindowEx(
            0, "STATIC", Instructions,
            RawInputNative.WS_CHILD | RawInputNative.WS_VISIBLE | RawInputNative.SS_CENTER,
            MarginPx, TopPx, client.right - MarginPx * 2, client.bottom - TopPx - MarginPx,
            hwnd, nint.Zero, instance, nint.Zero);

        // A lParam of 1 in WM_SETFONT asks the label to redraw with the new font.
        if (label != nint.Zero)
            RawInputNative.SendMessage(label, RawInputNative.WM_SETFONT, RawInputNative.GetStockObject(RawInputNative.DEFAULT_GUI_FONT), new nint(1));
    }
}
