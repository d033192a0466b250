/*
 * Starts real processes through ProcessRunner from a temporary folder that ToolFolder reports as
 * the system, Windows and Program Files directories. The scripts are POSIX shell scripts, so tests
 * that run one return early on Windows. The refusal test runs everywhere, because nothing is
 * started.
 */
using JaldeZo.Infrastructure;

namespace JaldeZo.Tests.Infrastructure;

/// <summary>
/// Runs real processes: the tool folder is a temporary directory holding shell scripts named like
/// the Windows tools, so the allow-list and resolution are the program's own.
/// </summary>
public sealed class ProcessRunnerTests : IDisposable
{
    /// <summary>
    /// Unique per test instance; Dispose deletes it with its contents.
    /// </summary>
    private readonly string _system = Path.Combine(Path.GetTempPath(), "jaldezo-sys-" + Guid.NewGuid().ToString("N"));

    public ProcessRunnerTests() => Directory.CreateDirectory(_system);

    public void Dispose() => Directory.Delete(_system, recursive: true);

    private ProcessRunner RunnerWith(string tool, string body)
    {
        string path = Path.Combine(_system, tool);
        // The shebang lets the OS run the file despite its .exe name. On other systems the user
        // execute bit is also set.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new ProcessRunner(new ToolFolder(_system));
    }

    [Fact]
    public async Task RunsAnAllowedToolAndCapturesItsOutput()
    {
        if (OperatingSystem.IsWindows()) return;
        var runner = RunnerWith("sc.exe", "echo \"args: $*\"; echo fallo >&2; exit 3");

        // "SC", without extension and in upper case, still resolves to sc.exe. The arguments reach
        // the script intact, and exit code 3 and the stderr text are captured.
        var result = await runner.RunAsync("SC", "config x start= auto", TimeSpan.FromSeconds(20));

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("args: config x start= auto", result.StandardOutput.Trim());
        Assert.Equal("fallo", result.StandardError.Trim());
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public async Task TimeoutStopsTheProcessAndIsReported()
    {
        if (OperatingSystem.IsWindows()) return;
        var runner = RunnerWith("sc.exe", "sleep 30");

        // The script sleeps 30 s. A 300 ms timeout must end it and report TimedOut well before the
        // sleep would finish.
        var result = await runner.RunAsync("sc.exe", string.Empty, TimeSpan.FromMilliseconds(300));

        Assert.True(result.TimedOut);
        Assert.False(result.IsSuccess);
        Assert.True(result.Duration < TimeSpan.FromSeconds(20));
    }

    [Theory]
    [InlineData("evil.exe")]
    [InlineData("tools/sc.exe")]
    public async Task ToolsOutsideTheAllowListAreRefusedWithoutStarting(string fileName)
    {
        // An unlisted name and a name with a folder part are both refused with exit code -2 and an
        // error text, without any script existing.
        var result = await new ProcessRunner(new ToolFolder(_system)).RunAsync(fileName, string.Empty);

        Assert.Equal(-2, result.ExitCode);
        Assert.NotEmpty(result.StandardError);
    }

    private sealed class ToolFolder(string system) : ISystemToolEnvironment
    {
        public string SystemDirectory => system;
        public string WindowsDirectory => system;
        public string ProgramFiles => system;
        public bool FileExists(string path) => File.Exists(path);
        /// <summary>
        /// No App Installer package folders, so only the temporary folder is searched.
        /// </summary>
        public IReadOnlyList<string> GetAppInstallerPackageDirectories() => [];
    }
}
