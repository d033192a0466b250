/*
 * Runs the polling probe's Program.Run with captured output and error writers, then checks the
 * exit code and which stream receives the usage text.
 */
using JaldeZo.PollingProbe;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.Tests.PollingProbe;

/// <summary>The probe's argument handling through its entry point.</summary>
public sealed class ProgramTests
{
    /// <summary>
    /// Returning both streams lets each test assert that the other one stays empty.
    /// </summary>
    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = Program.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void HelpPrintsTheUsageAndSucceeds()
    {
        var (code, output, error) = Run("--help");

        Assert.Equal(0, code);
        Assert.Equal(ProbeOptionsParser.Usage, output.TrimEnd());
        Assert.Empty(error);
    }

    [Fact]
    public void BadArgumentPrintsTheErrorWithTheUsageAndFails()
    {
        // Zero seconds is rejected with code 1: the error text starts with the message and then
        // repeats the usage, while standard output stays empty.
        var (code, output, error) = Run("--seconds", "0");

        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.StartsWith("Segundos no válidos (0)", error);
        Assert.Contains(ProbeOptionsParser.Usage, error);
    }
}
