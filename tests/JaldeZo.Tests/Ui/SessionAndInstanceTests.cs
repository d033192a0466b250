/*
 * Follows a crash across two sessions in a private temp folder. A session marker is begun and
 * never marked clean, the exception handler writes a report and shows one error dialog, and the
 * next start sees the abnormal end and offers the report through a callback. A clean exit then
 * clears the state for the start after it. Also checks how the single-instance name takes an
 * optional suffix.
 */
using JaldeZo.Ui.Bootstrap;
using JaldeZo.Ui.Diagnostics;
using JaldeZo.Ui.Diagnostics.Crash;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Logging;

namespace JaldeZo.Tests.Ui;

public sealed class SessionAndInstanceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, which
    /// Dispose removes recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jz-session-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void Crash_IsReportedAndTheNextStartOffersTheReport_UntilACleanExit()
    {
        // The first start in an empty folder reports no abnormal end; this session is never marked
        // clean.
        Assert.False(new SessionMarker(_dir).Begin().EndedAbnormally);

        // The session dies: the handler writes its report and nothing marks a clean exit.
        var dialogs = new ConfirmingDialogs();
        new GlobalExceptionHandler(new NullAppLogger(), dialogs, new LastWillWriter(_dir, ActionTrail.Shared))
            .HandleDomainException(new InvalidOperationException("fallo"), isTerminating: true);
        // The handler showed exactly one error dialog for the terminating exception.
        Assert.Equal(1, dialogs.Errors);

        var marker = new SessionMarker(_dir);
        var afterCrash = marker.Begin();
        string? opened = null;
        // Confirm always answers yes, so the notice passes the report path to the callback, which
        // records it instead of opening it.
        PreviousSessionNotice.ShowIfNeeded(afterCrash, _dir, dialogs, path => opened = path);
        Assert.True(afterCrash.EndedAbnormally);
        Assert.NotNull(afterCrash.StartedAt);
        // The path offered is the report file the handler wrote into the same folder.
        Assert.StartsWith(DiagnosticsPaths.ReportPrefix, Path.GetFileName(opened));

        marker.MarkCleanExit();
        // After a clean exit, the following start sees a normal end.
        Assert.False(new SessionMarker(_dir).Begin().EndedAbnormally);
    }

    [Theory]
    [InlineData(null, "Local\\JaldeZo.Ui.SingleInstance")]
    [InlineData("prueba2", "Local\\JaldeZo.Ui.SingleInstance.prueba2")]
    public void SingleInstanceGuard_ResolvesNameWithOptionalSuffix(string? suffix, string expected) =>
        Assert.Equal(expected, SingleInstanceGuard.ResolveName("Local\\JaldeZo.Ui.SingleInstance", suffix));

    private sealed class ConfirmingDialogs : IUserDialogs
    {
        public int Errors { get; private set; }
        public bool Confirm(string title, string message) => true;
        public void Info(string title, string message) { }
        public void Warning(string title, string message) { }
        /// <summary>
        /// Counts error dialogs so the crash path can be checked for exactly one.
        /// </summary>
        public void Error(string title, string message) => Errors++;
    }
}
