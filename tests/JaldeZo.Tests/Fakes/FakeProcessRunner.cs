using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Fakes;

/// <summary>In-memory process runner: records each call and answers through <see cref="Handler"/>, output always on stdout.</summary>
public sealed class FakeProcessRunner : IProcessRunner
{
    public List<(string FileName, string Arguments, bool Elevated)> Calls { get; } = [];

    /// <summary>Receives the file name ("powershell" for scripts) and the arguments or script.</summary>
    public Func<string, string, (int ExitCode, string Output)> Handler { get; set; } = (_, _) => (0, string.Empty);

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default)
    {
        Calls.Add((fileName, arguments, requiresElevation));
        var (exitCode, output) = Handler(fileName, arguments);
        return Task.FromResult(Result(exitCode, output));
    }

    public Task<ProcessRunResult> RunPowerShellAsync(string script, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default) =>
        RunAsync("powershell", script, timeout, requiresElevation, cancellationToken);

    public static ProcessRunResult Result(int exitCode, string output) => new()
    {
        ExitCode = exitCode,
        StandardOutput = output,
        StandardError = string.Empty,
        Duration = TimeSpan.Zero,
    };
}
