using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Uninstaller;

/// <summary>Process runner fake: records every call and answers from a function of (file, arguments).</summary>
public sealed class FakeProcessRunner : IProcessRunner
{
    private readonly Func<string, string, ProcessRunResult> _respond;

    public FakeProcessRunner(Func<string, string, ProcessRunResult>? respond = null) => _respond = respond ?? ((_, _) => Ok(""));

    public List<(string File, string Arguments, bool Elevated)> Calls { get; } = [];

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default)
    {
        Calls.Add((fileName, arguments, requiresElevation));
        return Task.FromResult(_respond(fileName, arguments));
    }

    public Task<ProcessRunResult> RunPowerShellAsync(string script, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default)
        => RunAsync("powershell", script, timeout, requiresElevation, cancellationToken);

    public static ProcessRunResult Ok(string output, int exitCode = 0) => new()
    {
        ExitCode = exitCode,
        StandardOutput = output,
        StandardError = string.Empty,
        Duration = TimeSpan.FromSeconds(1)
    };
}
