namespace JaldeZo.Services.Hardware;

/// <summary>
/// Per-window evidence for the snapshot's HOST block and the
/// varying-input detector: whether the game's window owns the foreground and
/// whether the cursor sits inside its client rectangle. Sampled on the existing
/// 125 Hz capture thread, so the captured session itself starts none of this
/// machinery.
/// </summary>
public static class Win32WindowContext
{
    /// <summary>
    /// A zero handle returns (false, false) without calling Win32. If reading the cursor or the
    /// rect fails, the cursor counts as outside and the foreground result is still returned.
    /// </summary>
    public static (bool Foreground, bool CursorInside) Sample(nint hwnd)
    {
        if (hwnd == nint.Zero)
        {
            return (false, false);
        }

        var foreground = RawInputNative.GetForegroundWindow() == hwnd;
        bool cursorInside;
        if (RawInputNative.GetCursorPos(out var point) &&
            RawInputNative.GetWindowRect(hwnd, out var rect))
        {
            cursorInside = HostContextAccumulator.IsInside(
                point.x, point.y, rect.left, rect.top, rect.right, rect.bottom);
        }
        else
        {
            cursorInside = false;
        }

        return (foreground, cursorInside);
    }
}
