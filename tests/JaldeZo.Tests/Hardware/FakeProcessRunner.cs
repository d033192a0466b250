using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.Hardware;

/// <summary>Answers each command with the first reply whose key its command line contains; records every call.</summary>
internal sealed class FakeProcessRunner : IProcessRunner
{
    public List<(string Command, bool Elevated)> Calls { get; } = [];

    public Dictionary<string, (int ExitCode, string Output)> Replies { get; } = [];

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null, bool requiresElevation = false, CancellationToken cancellationToken = default) =>
        Reply($"{fileName} {arguments}", requiresElevation);

    public Task<ProcessRunResult> RunPowerShellAsync(string script, TimeSpan? timeout = null, bool requiresElevation = false, CancellationToken cancellationToken = default) =>
        Reply(script, requiresElevation);

    private Task<ProcessRunResult> Reply(string command, bool elevated)
    {
        Calls.Add((command, elevated));
        var (exitCode, output) = Replies.FirstOrDefault(r => command.Contains(r.Key, StringComparison.Ordinal)).Value;
        return Task.FromResult(new ProcessRunResult
        {
            ExitCode = exitCode,
            StandardOutput = output ?? string.Empty,
            StandardError = string.Empty,
            Duration = TimeSpan.Zero,
        });
    }
}
