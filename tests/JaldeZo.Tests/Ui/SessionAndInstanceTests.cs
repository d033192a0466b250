using JaldeZo.Ui.Diagnostics.Crash;

namespace JaldeZo.Tests.Ui;

public sealed class SessionAndInstanceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "jz-session-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void SessionMarker_ReportsUncleanPreviousSessionUntilACleanExit()
    {
        var first = new SessionMarker(_dir).Begin();
        Assert.False(first.EndedAbnormally);

        // The first session dies without MarkCleanExit.
        var afterCrash = new SessionMarker(_dir).Begin();
        Assert.True(afterCrash.EndedAbnormally);
        Assert.NotNull(afterCrash.StartedAt);

        var marker = new SessionMarker(_dir);
        marker.Begin();
        marker.MarkCleanExit();
        Assert.False(new SessionMarker(_dir).Begin().EndedAbnormally);
    }

    [Theory]
    [InlineData(null, "Local\\JaldeZo.Ui.SingleInstance")]
    [InlineData("  ", "Local\\JaldeZo.Ui.SingleInstance")]
    [InlineData("prueba2", "Local\\JaldeZo.Ui.SingleInstance.prueba2")]
    public void SingleInstanceGuard_ResolvesNameWithOptionalSuffix(string? suffix, string expected) =>
        Assert.Equal(expected, SingleInstanceGuard.ResolveName("Local\\JaldeZo.Ui.SingleInstance", suffix));
}
