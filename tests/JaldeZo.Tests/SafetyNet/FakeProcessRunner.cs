using JaldeZo.Core.Interfaces;

namespace JaldeZo.Tests.SafetyNet;

/// <summary>In-memory process runner: records each call and answers through <see cref="Handler"/>.</summary>
public sealed class FakeProcessRunner : IProcessRunner
{
    public List<(string FileName, string Arguments, bool Elevated)> Calls { get; } = [];

    /// <summary>Receives the file name ("powershell" for scripts) and the arguments or script.</summary>
    public Func<string, string, (int ExitCode, string Output)> Handler { get; set; } = (_, _) => (0, string.Empty);

    public Task<ProcessRunResult> RunAsync(string fileName, string arguments, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default) =>
        Task.FromResult(Run(fileName, arguments, requiresElevation));

    public Task<ProcessRunResult> RunPowerShellAsync(string script, TimeSpan? timeout = null,
        bool requiresElevation = false, CancellationToken cancellationToken = default) =>
        Task.FromResult(Run("powershell", script, requiresElevation));

    private ProcessRunResult Run(string fileName, string arguments, bool elevated)
    {
        Calls.Add((fileName, arguments, elevated));
        var (exitCode, output) = Handler(fileName, arguments);
        return new ProcessRunResult
        {
            ExitCode = exitCode,
            StandardOutput = exitCode == 0 ? output : string.Empty,
            StandardError = exitCode == 0 ? string.Empty : output,
            Duration = TimeSpan.Zero,
        };
    }
}
