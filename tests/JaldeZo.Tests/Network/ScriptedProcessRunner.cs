using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Network;

/// <summary>
/// Fake of Windows' command line for tests: answers each command ("file args" or the PowerShell
/// script) through the given function and records what ran.
/// </summary>
internal sealed class ScriptedProcessRunner : IProcessRunner
{
    private readonly Func<string, ProcessRunResult> _respond;

    public ScriptedProcessRunner(Func<string, ProcessRunResult> respond) => _respond = respond;

    public List<string> Commands { get; } = new();

    public static ProcessRunResult Exit(int code, string stdout = "") =>
        new() { ExitCode = code, StandardOutput = stdout, StandardError = "", Duration = TimeSpan.Zero };

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null, bool requiresElevation = false, CancellationToken cancellationToken = default)
        => Task.FromResult(Respond(fileName + " " + arguments));

    public Task<ProcessRunResult> RunPowerShellAsync(string script, TimeSpan? timeout = null, bool requiresElevation = false, CancellationToken cancellationToken = default)
        => Task.FromResult(Respond(script));

    private ProcessRunResult Respond(string command)
    {
        Commands.Add(command);
        return _respond(command);
    }
}
