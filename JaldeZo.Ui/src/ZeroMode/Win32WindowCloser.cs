/*
 * Asks a process to close by posting WM_CLOSE to each of its visible top-level windows, skipping
 * any window Windows reports as hung. RequestClose and HasTopLevelWindow share the same
 * enumeration, which matches windows by their owning process ID.
 */
using System.Runtime.InteropServices;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>
/// Cierre amable con user32: enumera las ventanas visibles de nivel superior del proceso y les envía
/// WM_CLOSE (como un clic en la X). Las ventanas colgadas no se tocan.
/// </summary>
public sealed class Win32WindowCloser : IWindowCloser
{
    private const uint WmClose = 0x0010;

    /// <inheritdoc />
    public WindowCloseRequest RequestClose(int processId)
    {
        int found = 0;
        int asked = 0;
        bool anyHung = false;
        foreach (nint window in VisibleWindowsOf(processId))
        {
            found++;
            if (IsHungAppWindow(window))
            {
                anyHung = true;
                continue;
            }

            // PostMessageW queues the message and returns at once. So asked counts requests placed
            // in the queue, not windows that actually closed.
            if (PostMessageW(window, WmClose, 0, 0))
                asked++;
        }

        // Hung windows count toward found but not asked. For three windows where one is hung and
        // two posts succeed, this returns (3, 2, true).
        return new WindowCloseRequest(found, asked, anyHung);
    }

    /// <inheritdoc />
    public bool HasTopLevelWindow(int processId) => VisibleWindowsOf(processId).Count > 0;

    private static List<nint> VisibleWindowsOf(int processId)
    {
        var windows = new List<nint>();
        EnumWindows((window, _) =>
        {
            // A zero thread ID means the owner could not be read, so that window is skipped.
            // Returning true keeps EnumWindows going through all top-level windows.
            if (IsWindowVisible(window) && GetWindowThreadProcessId(window, out uint owner) != 0 && owner == (uint)processId)
                windows.Add(window);
            return true;
        }, 0);
        return windows;
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(nint window);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);
}
