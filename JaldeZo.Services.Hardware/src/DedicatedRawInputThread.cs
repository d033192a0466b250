/*
 * Runs raw input capture on its own thread. Register starts that thread and waits up to five
 * seconds while it creates a message-only or visible host window and registers mouse, joystick,
 * gamepad and multi-axis usages. Register then returns the result the thread recorded. In the
 * window procedure, each WM_INPUT reads its own message's data singly and then drains the queued
 * buffer in batches, handing every read to the RawInputAggregator. Unregister posts WM_CLOSE,
 * which ends the message loop, and joins the thread; the thread itself removes the registrations,
 * destroys the window and class, and frees its unmanaged buffers.
 */
using System;
using System.Threading;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Hilo dedicado que registra Raw Input sobre una ventana sólo de mensajes o una ventana visible.
/// El bucle de mensajes vive sólo durante la captura; WM_INPUT alimenta el agregador.
/// </summary>
public sealed class DedicatedRawInputThread : IRawInputRegistrar, IDisposable
{
    private const int JoinTimeoutMs = 2_000;
    private const int ReadyTimeoutMs = 5_000;
    /// <summary>
    /// Upper bound on the blocks passed to the aggregator per buffer read; it also sizes _offsets
    /// and _pointers.
    /// </summary>
    private const int MaxBlocksPerRead = 2_048;
    /// <summary>
    /// Caps the buffer reads per WM_INPUT, so a queue that keeps refilling cannot hold the window
    /// procedure indefinitely.
    /// </summary>
    private const int MaxDrainIterations = 64;
    private const int InitialBatchBytes = 16 * 1024;
    private const int InitialSingleBytes = 4 * 1024;
    private const int MaxBatchBytes = 1024 * 1024;
    /// <summary>
    /// Recorded when GetRawInputData returns a byte count other than the probed size.
    /// </summary>
    private const int UnexpectedSizeError = -1;
    /// <summary>
    /// A GUID is appended on each start, so every run registers a class name distinct from those of
    /// earlier runs.
    /// </summary>
    private const string WindowClassPrefix = "JaldeZo.RawInputSink.";

    private const int ErrorInsufficientBuffer = 122;
    private const uint WmDestroy = 0x0002;
    private const uint WmClose = 0x0010;
    private const uint WmInputDeviceChange = 0x00FE;
    private const uint WmInput = 0x00FF;
    private const uint WmKeyDown = 0x0100;
    private const long GidcRemoval = 2;
    private const long VkEscape = 27;
    private const uint RidInput = 0x10000003;
    private const uint RidevRemove = 0x00000001;
    private const uint RidevInputSink = 0x00000100;
    private const uint RidevDevNotify = 0x00002000;
    private const ushort PageGenericDesktop = 1;
    private const ushort UsageMouse = 2;
    private const ushort UsageJoystick = 4;
    private const ushort UsageGamepad = 5;
    private const ushort UsageMultiAxisController = 8;
    private const int ThreadPriorityTimeCritical = 15;
    private const int IdcArrow = 32512;
    private const int WindowBrush = 6;

    private readonly RawInputAggregator _aggregator;
    /// <summary>
    /// Held in a field so the delegate stays reachable for as long as the native window class holds
    /// its function pointer.
    /// </summary>
    private readonly RawInputNative.WndProc _wndProc;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Process fills _offsets with the byte offsets of the blocks it walked; CleanUpBlocks turns
    /// them into absolute addresses in _pointers.
    /// </summary>
    private readonly int[] _offsets = new int[MaxBlocksPerRead];
    private readonly IntPtr[] _pointers = new IntPtr[MaxBlocksPerRead];
    private readonly RawInputHostMode _mode;
    private Thread? _thread;
    /// <summary>
    /// Volatile because the capture thread writes it while StopLocked and HostHandle read it from
    /// other threads.
    /// </summary>
    private volatile IntPtr _hwnd;
    /// <summary>
    /// Written by the capture thread before _ready is set, then read by Register after the wait.
    /// </summary>
    private RawInputRegistrationResult _startResult;
    /// <summary>
    /// Returned by StopLocked after a successful join; the capture thread overwrites it while it
    /// cleans up.
    /// </summary>
    private RawInputRegistrationResult _stopResult = new(true, 0, "Unregister");
    private IntPtr _batch, _single;
    private int _batchBytes, _singleBytes;
    private string _className = string.Empty;
    private volatile bool _stopping, _foregroundAcquired;

    public DedicatedRawInputThread(RawInputAggregator aggregator,
        RawInputHostMode mode = RawInputHostMode.MessageOnlySink)
    {
        _aggregator = aggregator ?? throw new ArgumentNullException(nameof(aggregator));
        _mode = mode;
        _wndProc = WindowProc;
    }

    public RawInputHostMode Mode => _mode;
    public IntPtr HostHandle => _hwnd;
    public bool ForegroundAcquired => _foregroundAcquired;
    public event Action? HostClosed;

    public RawInputRegistrationResult Register(IntPtr windowHandle)
    {
        lock (_gate)
        {
            // A thread whose stop timed out is joined again first; while it still runs, that
            // stop's result is returned instead of starting another thread.
            if (_thread is not null && _stopping)
            {
                var stop = StopLocked();
                if (_thread is not null) return stop;
            }
            if (_thread is not null) return _startResult;
            _ready.Reset();
            _stopping = false;
            _foregroundAcquired = false;
            // Code -1 stands until the capture thread writes its own result.
            _startResult = new RawInputRegistrationResult(false, -1, "Register (hilo no iniciado)");
            var thread = new Thread(Run)
            {
                Name = "JaldeZo_RawInput_Thread",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            _thread = thread;
            thread.Start();
            // If the thread is not ready in time, the result becomes code -2 and the thread is
            // stopped below.
            if (!_ready.Wait(ReadyTimeoutMs))
                _startResult = new RawInputRegistrationResult(false, -2, "Register (tiempo de espera agotado)");
            // A failed start is stopped so a later Register starts fresh; if that join times out,
            // _thread stays set and the next Register goes through the stopping branch.
            if (!_startResult.Success) StopLocked();
            return _startResult;
        }
    }

    public RawInputRegistrationResult Unregister()
    {
        lock (_gate) return StopLocked();
    }

    public void Dispose() => Unregister();

    private RawInputRegistrationResult StopLocked()
    {
        var thread = _thread;
        if (thread is null) return new RawInputRegistrationResult(true, 0, "Unregister");
        _stopping = true;
        var hwnd = _hwnd;
        // WindowProc destroys the window on WM_CLOSE, WM_DESTROY posts quit, and GetMessage then
        // returns 0, which lets the thread end. With no window there is nothing to post, and the
        // join waits for Run to return by itself.
        if (hwnd != IntPtr.Zero) RawInputNative.PostMessage(hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
        // On join timeout the thread stays in _thread, so a later Register cannot start a second
        // one while it still runs.
        if (!thread.Join(JoinTimeoutMs))
            return new RawInputRegistrationResult(false, -3, "Unregister (Join agotado)");
        _thread = null;
        return _stopResult;
    }

    private void Run()
    {
        var registered = false;
        try
        {
            RaisePriority();
            registered = CreateHostWindow();
            if (registered) _startResult = RegisterDevices();
            if (registered && _startResult.Success && _mode == RawInputHostMode.VisibleWindow)
                _foregroundAcquired = RawInputHostWindow.Present(_hwnd);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _startResult = new RawInputRegistrationResult(false, -4,
                $"Register ({ex.GetType().Name})");
        }
        finally { _ready.Set(); }
        // When the window exists but device registration failed, cleanup still runs without
        // pumping, to destroy the window and class.
        if (registered) RunAndCleanUp(_startResult.Success);
    }

    private void RunAndCleanUp(bool registered)
    {
        try
        {
            if (registered) PumpMessages();
            // Registrations are removed on this thread after the loop ends; the finally below
            // destroys the window and frees the buffers even if removal throws.
            _stopResult = registered ? RemoveDevices()
                : new RawInputRegistrationResult(true, 0, "Unregister");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _stopResult = new RawInputRegistrationResult(false, -4,
                $"Unregister ({ex.GetType().Name})");
        }
        finally
        {
            DestroyWindowAndClass();
            ReleaseBuffers();
        }
    }

    private static void RaisePriority() =>
        RawInputNative.SetThreadPriority(RawInputNative.GetCurrentThread(), ThreadPriorityTimeCritical);

    private bool CreateHostWindow()
    {
        var instance = RawInputNative.GetModuleHandle(null);
        _className = WindowClassPrefix + Guid.NewGuid().ToString("N");
        var classNamePtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_className);
        try
        {
            var wc = new RawInputNative.WNDCLASSEX
            {
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RawInputNative.WNDCLASSEX>(),
                lpfnWndProc = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = instance,
                lpszClassName = classNamePtr
            };
            if (_mode == RawInputHostMode.VisibleWindow)
            {
                wc.hCursor = RawInputNative.LoadCursor(IntPtr.Zero, new IntPtr(IdcArrow));
                wc.hbrBackground = new IntPtr(WindowBrush);
            }
            if (RawInputNative.RegisterClassEx(ref wc) == 0)
                return Fail("RegisterClassEx");
            // Passing HWND_MESSAGE as the parent creates a message-only window, which receives
            // messages but is never shown.
            _hwnd = _mode == RawInputHostMode.VisibleWindow
                ? RawInputHostWindow.Create(_className, instance)
                : RawInputNative.CreateWindowEx(0, _className, "JaldeZo RawInput",
                    0, 0, 0, 0, 0, RawInputNative.HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
            // Fail returns false, so the expression returns false after recording the failed
            // operation in _startResult.
            return _hwnd != IntPtr.Zero || Fail("CreateWindowEx");
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(classNamePtr); }
    }

    private bool Fail(string operation)
    {
        _startResult = new RawInputRegistrationResult(false,
            System.Runtime.InteropServices.Marshal.GetLastWin32Error(), operation);
        return false;
    }

    private RawInputRegistrationResult RegisterDevices()
    {
        // Sink mode adds RIDEV_INPUTSINK so input arrives while the window is not in the
        // foreground; visible mode omits it. Both modes request device-change notifications.
        var extra = _mode == RawInputHostMode.VisibleWindow
            ? RidevDevNotify
            : RidevInputSink | RidevDevNotify;
        var hwnd = _hwnd;
        var devices = new[]
        {
            Device(PageGenericDesktop, UsageMouse, extra, hwnd),
            Device(PageGenericDesktop, UsageJoystick, extra, hwnd),
            Device(PageGenericDesktop, UsageGamepad, extra, hwnd),
            Device(PageGenericDesktop, UsageMultiAxisController, extra, hwnd)
        };
        if (RawInputNative.RegisterRawInputDevices(devices, (uint)devices.Length,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<RawInputNative.RAWINPUTDEVICE>()))
            return new RawInputRegistrationResult(true, 0, "Register");

        // Un mando oculto o bloqueado no debe privar al ratón de su registro.
        var lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        // Retries with the mouse alone. On success the result reports Success with the first
        // attempt's error code, so callers can see why the controllers were left out.
        var mouseOnly = new[] { devices[0] };
        if (!RawInputNative.RegisterRawInputDevices(mouseOnly, 1,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<RawInputNative.RAWINPUTDEVICE>()))
        {
            return new RawInputRegistrationResult(false,
                System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "Register");
        }
        return new RawInputRegistrationResult(true, lastError,
            "Register (solo ratón; mandos HID no disponibles)");
    }

    private RawInputRegistrationResult RemoveDevices()
    {
        // Removal uses RIDEV_REMOVE with a null target for the same four usages.
        var devices = new[]
        {
            Device(PageGenericDesktop, UsageMouse, RidevRemove, IntPtr.Zero),
            Device(PageGenericDesktop, UsageJoystick, RidevRemove, IntPtr.Zero),
            Device(PageGenericDesktop, UsageGamepad, RidevRemove, IntPtr.Zero),
            Device(PageGenericDesktop, UsageMultiAxisController, RidevRemove, IntPtr.Zero)
        };
        var ok = RawInputNative.RegisterRawInputDevices(devices, (uint)devices.Length,
            (uint)System.Runtime.InteropServices.Marshal.SizeOf<RawInputNative.RAWINPUTDEVICE>());
        return new RawInputRegistrationResult(ok, ok ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
            "Unregister");
    }

    private static RawInputNative.RAWINPUTDEVICE Device(ushort page, ushort usage, uint flags, IntPtr target) => new()
    {
        usUsagePage = page,
        usUsage = usage,
        dwFlags = flags,
        hwndTarget = target
    };

    private void PumpMessages()
    {
        while (true)
        {
            var result = RawInputNative.GetMessage(out var msg, IntPtr.Zero, 0, 0);
            // GetMessage returns 0 for WM_QUIT and -1 on error; either ends the loop.
            if (result == 0 || result < 0) break;
            RawInputNative.DispatchMessage(ref msg);
        }
    }

    private void DestroyWindowAndClass()
    {
        // Normally WM_DESTROY has already cleared _hwnd, so this destroys a window only when the
        // loop ended without it being destroyed or was never run.
        var hwnd = _hwnd;
        _hwnd = IntPtr.Zero;
        if (hwnd != IntPtr.Zero && !RawInputNative.DestroyWindow(hwnd))
            System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        if (_className.Length > 0)
            RawInputNative.UnregisterClass(_className, RawInputNative.GetModuleHandle(null));
    }

    private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            switch (msg)
            {
                case WmInput:
                    // The report is consumed first and the message is then passed to
                    // DefWindowProc.
                    HandleRawInput(lParam); return RawInputNative.DefWindowProc(hwnd, msg, wParam, lParam);
                case WmInputDeviceChange:
                    // Only removals are forwarded to the aggregator; arrivals are ignored here.
                    if (wParam.ToInt64() == GidcRemoval)
                        _aggregator.RemoveDevice(lParam);
                    return IntPtr.Zero;
                // In visible mode Escape falls through to the WM_CLOSE handling and destroys the
                // window.
                case WmKeyDown when _mode == RawInputHostMode.VisibleWindow
                    && wParam.ToInt64() == VkEscape:
                case WmClose:
                    RawInputNative.DestroyWindow(hwnd);
                    return IntPtr.Zero;
                case WmDestroy:
                    _hwnd = IntPtr.Zero;
                    // Raised only when the visible window closes while no stop is in progress, and
                    // it is raised on the capture thread.
                    if (_mode == RawInputHostMode.VisibleWindow && !_stopping)
                        HostClosed?.Invoke();
                    // The quit message makes GetMessage return 0 and ends PumpMessages.
                    RawInputNative.PostQuitMessage(0);
                    return IntPtr.Zero;
                default: return RawInputNative.DefWindowProc(hwnd, msg, wParam, lParam);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return RawInputNative.DefWindowProc(hwnd, msg, wParam, lParam); }
    }

    private void HandleRawInput(IntPtr hRawInput)
    {
        // Begin and End bracket both reads; the finally keeps them paired even if a read throws.
        _aggregator.BeginWmInput();
        try
        {
            var header = (uint)RawInputParser.HeaderSize;
            ReadOwnMessage(hRawInput, header);
            DrainQueue(header);
        }
        finally { _aggregator.EndWmInput(); }
    }

    private unsafe void ReadOwnMessage(IntPtr hRawInput, uint header)
    {
        uint size = 0;
        // A probe with a null buffer writes the required size into size. A return of uint.MaxValue
        // records the error; any other nonzero return, or a size of 0, skips the read without
        // recording anything.
        var probe = RawInputNative.GetRawInputData(hRawInput, RidInput, IntPtr.Zero, ref size, header);
        if (probe != 0 || size == 0)
        {
            if (probe == uint.MaxValue) _aggregator.Diagnostics.RecordError(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return;
        }
        // The single buffer only grows, and it is never smaller than 4 KB.
        EnsureSingle((int)size);
        var read = RawInputNative.GetRawInputData(hRawInput, RidInput, _single, ref size, header);
        // The read counts as successful only when the returned byte count equals the probed size;
        // it goes to the aggregator as one block with no offsets.
        if (read == size)
        {
            _aggregator.Process(new ReadOnlySpan<byte>((void*)_single, (int)size), 1,
                default, RawReadSource.Single);
        }
        else _aggregator.Diagnostics.RecordError(read == uint.MaxValue
            ? System.Runtime.InteropServices.Marshal.GetLastWin32Error() : UnexpectedSizeError);
    }

    private unsafe void DrainQueue(uint header)
    {
        // The batch buffer is allocated on the first WM_INPUT of each thread run and kept until
        // ReleaseBuffers.
        EnsureBatch(header);
        for (var i = 0; i < MaxDrainIterations; i++)
        {
            var batchSize = (uint)_batchBytes;
            // batchSize goes in as the buffer's capacity.
            var blocks = RawInputNative.GetRawInputBuffer(_batch, ref batchSize, header);
            if (blocks == uint.MaxValue)
            {
                var lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // ERROR_INSUFFICIENT_BUFFER doubles the buffer and re-reads the same queued data, up
                // to 1 MB, so nothing is lost and no error is recorded; past that the drain stops.
                if (lastError == ErrorInsufficientBuffer && TryGrowBatch()) continue;
                _aggregator.Diagnostics.RecordError(lastError);
                return;
            }
            _aggregator.Diagnostics.RecordBufferCall(blocks);
            // An empty queue ends the drain.
            if (blocks == 0) return;
            // For example, 3,000 pending blocks are passed as 2,048.
            var requested = (int)Math.Min(blocks, MaxBlocksPerRead);
            // Process returns how many blocks it walked and records their offsets in _offsets.
            var walked = _aggregator.Process(new ReadOnlySpan<byte>((void*)_batch, _batchBytes),
                requested, _offsets, RawReadSource.Buffer);
            CleanUpBlocks(walked, header);
        }
    }

    private void CleanUpBlocks(int walked, uint header)
    {
        // Cada bloque recorrido en esta lectura pasa por DefRawInputProc.
        for (var i = 0; i < walked; i++) _pointers[i] = _batch + _offsets[i];
        RawInputNative.DefRawInputProc(_pointers, walked, header);
    }

    private bool TryGrowBatch()
    {
        // The size doubles before the check is repeated: 16 KB takes six doublings to reach 1 MB,
        // and a size that is not a power of two can end just above 1 MB.
        if (_batchBytes >= MaxBatchBytes) return false;
        ReallocBatch(_batchBytes * 2);
        return true;
    }

    private void EnsureBatch(uint header)
    {
        if (_batch != IntPtr.Zero) return;
        uint hint = 0;
        // The call with a null buffer only fills hint. Example: a hint of 48 gives 3,072, which
        // rises to the 16 KB floor, while a hint of 8,000 gives 512,000, which is capped at
        // 262,144.
        RawInputNative.GetRawInputBuffer(IntPtr.Zero, ref hint, header);
        ReallocBatch(Math.Max(InitialBatchBytes, (int)Math.Min(hint * 64u, 256u * 1024)));
    }

    private void ReallocBatch(int bytes)
    {
        // The old contents are discarded; the retry in DrainQueue reads the queued data again into
        // the new buffer.
        if (_batch != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(_batch);
        _batch = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes);
        _batchBytes = bytes;
    }

    private void EnsureSingle(int bytes)
    {
        // For example, a 200-byte message reuses an existing 4 KB buffer, while a 6,000-byte
        // message replaces it with one of exactly 6,000 bytes.
        if (_single != IntPtr.Zero && bytes <= _singleBytes) return;
        if (_single != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(_single);
        _singleBytes = Math.Max(InitialSingleBytes, bytes);
        _single = System.Runtime.InteropServices.Marshal.AllocHGlobal(_singleBytes);
    }

    private void ReleaseBuffers()
    {
        // Runs on the capture thread in RunAndCleanUp's finally; zeroing the pointers and sizes
        // lets the next run allocate afresh.
        if (_batch != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(_batch);
        if (_single != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(_single);
        _batch = IntPtr.Zero;
        _single = IntPtr.Zero;
        _batchBytes = 0;
        _singleBytes = 0;
    }
}
