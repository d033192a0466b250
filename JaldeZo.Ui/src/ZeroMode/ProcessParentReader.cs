/*
 * Builds a map from each running process ID to its parent's ID by walking a Toolhelp32 process
 * snapshot from kernel32. A failure to load the API or to take the snapshot yields an empty map
 * rather than an exception. The snapshot handle is closed whether or not the walk finishes.
 */
using System.Runtime.InteropServices;

namespace JaldeZo.Ui.ZeroMode;

/// <summary>Proceso padre de cada proceso en ejecución (instantánea Toolhelp32 de kernel32).</summary>
public static class ProcessParentReader
{
    private const uint Th32csSnapProcess = 0x00000002;
    private static readonly nint InvalidHandle = -1;

    /// <summary>PID → PID del padre; vacío si no se puede leer la instantánea.</summary>
    public static IReadOnlyDictionary<int, int> ReadAll()
    {
        var parents = new Dictionary<int, int>();
        nint snapshot;
        try
        {
            // The process ID argument is ignored for a process snapshot, so 0 is passed.
            snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return parents;
        }

        if (snapshot == InvalidHandle)
            return parents;

        try
        {
            // dwSize must hold the structure size before the first call. Without it
            // Process32FirstW fails and the loop body never runs.
            var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf<ProcessEntry32>() };
            // A later entry with the same ID overwrites an earlier one. The loop ends when the
            // next call returns false.
            for (bool ok = Process32FirstW(snapshot, ref entry); ok; ok = Process32NextW(snapshot, ref entry))
                parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return parents;
    }

    /// <summary>
    /// Field order and sizes must match the native layout, with the heap ID pointer-sized, because
    /// the struct is marshaled by value. The name is a fixed 260-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint hSnapshot, ref ProcessEntry32 lppe);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);
}
