using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Memoria vía API nativa de Windows: GlobalMemoryStatusEx, NtQuery/NtSetSystemInformation
/// (lista standby, con el privilegio SeProfileSingleProcessPrivilege) y EmptyWorkingSet.
/// Fuera de Windows informa de que no hay nada que hacer.
/// </summary>
public sealed class WindowsNativeMemoryOperations : INativeMemoryOperations
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const int StandbyPriorities = 8;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const uint SePrivilegeEnabled = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES; the LUID is 4-byte aligned, hence Pack = 4.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, nint buffer, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int command, int length);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returnLength);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <inheritdoc />
    public long GetAvailablePhysicalMemoryBytes()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? (long)status.AvailPhys : 0;
    }

    /// <inheritdoc />
    public long? GetStandbyMemoryBytes()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // SYSTEM_MEMORY_LIST_INFORMATION: five page counters, then the eight standby priorities.
        int size = IntPtr.Size * (5 + StandbyPriorities * 2 + 1);
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (NtQuerySystemInformation(SystemMemoryListInformation, buffer, size, out _) != 0)
            {
                return null;
            }

            long pages = 0;
            for (int i = 0; i < StandbyPriorities; i++)
            {
                pages += Marshal.ReadIntPtr(buffer, IntPtr.Size * (5 + i)).ToInt64();
            }

            return pages * Environment.SystemPageSize;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <inheritdoc />
    public NativeOperationResult PurgeStandbyList()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NativeOperationResult(false, "Solo disponible en Windows.");
        }

        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
        {
            return new NativeOperationResult(false, "Se necesitan permisos de administrador para liberar la memoria standby.");
        }

        int command = MemoryPurgeStandbyList;
        int status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        return status == 0
            ? new NativeOperationResult(true)
            : new NativeOperationResult(false, $"NtSetSystemInformation devolvió 0x{status:X8}.");
    }

    /// <inheritdoc />
    public long EmptyWorkingSets()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        long trimmed = 0;
        var entries = Process.GetProcesses().Select(p => { using (p) { return new MemoryProcessEntry(p.Id, p.ProcessName); } }).ToList();
        foreach (var entry in entries.Where(e => e.Pid != 0 && e.Pid != 4))
        {
            try
            {
                using var process = Process.GetProcessById(entry.Pid);
                long before = process.WorkingSet64;
                if (EmptyWorkingSet(process.Handle))
                {
                    process.Refresh();
                    trimmed += Math.Max(0, before - process.WorkingSet64);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Protected or exited processes are skipped.
            }
        }

        return trimmed;
    }

    /// <inheritdoc />
    public void TrimWorkingSet(nint processHandle)
    {
        if (OperatingSystem.IsWindows())
        {
            EmptyWorkingSet(processHandle);
        }
    }

    private static bool EnablePrivilege(string name)
    {
        using var current = Process.GetCurrentProcess();
        if (!OpenProcessToken(current.Handle, TokenAdjustPrivileges | TokenQuery, out var token))
        {
            return false;
        }

        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid))
            {
                return false;
            }

            var state = new TokenPrivilege { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // ERROR_NOT_ALL_ASSIGNED (1300) means the token does not hold the privilege.
            return AdjustTokenPrivileges(token, false, ref state, 0, 0, 0) && Marshal.GetLastWin32Error() != 1300;
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
