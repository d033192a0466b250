using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JaldeZo.Services.Uninstaller;

/// <summary>
/// Starts a process with the token of the desktop shell (Explorer), so an elevated JaldeZo can
/// run a program as the interactive user without administrator rights:
/// GetShellWindow → GetWindowThreadProcessId → OpenProcess → OpenProcessToken →
/// DuplicateTokenEx → CreateProcessWithTokenW.
/// </summary>
internal static class ShellTokenNative
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenDuplicate = 0x0002;
    /// <summary>TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID.</summary>
    private const uint PrimaryTokenAccess = 0x0008 | 0x0001 | TokenDuplicate | 0x0080 | 0x0100;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    /// <summary>
    /// Starts <paramref name="fileName"/> as the shell user. Throws <see cref="ShellTokenException"/>
    /// when there is no desktop shell and <see cref="Win32Exception"/> when a step is refused.
    /// </summary>
    public static ILaunchedProcess StartAsShellUser(string fileName, string arguments, string? workingDirectory)
    {
        var shell = GetShellWindow();
        if (shell == IntPtr.Zero)
            throw new ShellTokenException("No hay un escritorio de usuario (shell) desde el que lanzar el desinstalador sin privilegios.");

        if (GetWindowThreadProcessId(shell, out var shellPid) == 0 || shellPid == 0)
            throw new ShellTokenException("No se pudo identificar el proceso del escritorio de usuario.");

        using var shellProcess = OpenProcess(ProcessQueryLimitedInformation, false, shellPid);
        if (shellProcess.IsInvalid) throw Failure("OpenProcess");

        if (!OpenProcessToken(shellProcess, TokenDuplicate, out var shellToken)) throw Failure("OpenProcessToken");
        using (shellToken)
        {
            if (!DuplicateTokenEx(shellToken, PrimaryTokenAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
                throw Failure("DuplicateTokenEx");

            using (primary)
            {
                var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
                var commandLine = new StringBuilder($"\"{fileName}\" {arguments}".TrimEnd());
                if (!CreateProcessWithTokenW(primary, 0, fileName, commandLine, 0, IntPtr.Zero,
                        string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory, ref startup, out var info))
                    throw Failure("CreateProcessWithTokenW");

                CloseHandle(info.hThread);
                return new StartedProcess(new SafeProcessHandle(info.hProcess, ownsHandle: true));
            }
        }
    }

    private static Win32Exception Failure(string step)
    {
        var error = Marshal.GetLastWin32Error();
        return new Win32Exception(error, $"{step} falló al lanzar sin privilegios (error {error}).");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logonFlags, string applicationName,
        StringBuilder commandLine, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
