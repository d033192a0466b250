/*
 * Feeds synthetic Raw Input reports through RawInputTestKit into RawInputAggregator. It then
 * passes each device's counters, with the aggregator's diagnostic snapshot, to
 * PollingDiagnosisEngine.Evaluate. The tests cover rate, jitter and motion-pattern measurement,
 * and the order of verdict findings. They also cover classifying a gamepad by its device path, and
 * which reports count toward a device.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.Tests.Hardware;

/// <summary>Synthetic Raw Input reports through the aggregator, its counters and the verdict rules.</summary>
public sealed class PollingDiagnosisTests
{
    private const nint MouseHandle = 0x10;
    /// <summary>
    /// Both queue settings are null, and every verdict uses them.
    /// </summary>
    private static readonly MouseQueueSettings Queue = new(null, null);

    /// <summary>
    /// Judges the first device found against an optional expected rate. The engine also receives
    /// the current error counters and the full device list.
    /// </summary>
    private static DiagnosisVerdict Verdict(RawInputTestKit kit, double? expectHz)
    {
        var devices = kit.Aggregator.GetDevices();
        return PollingDiagnosisEngine.Evaluate(new DiagnosisInput(devices[0], kit.Aggregator.Diagnostics.Snapshot(), expectHz, Queue, null, devices));
    }

    [Fact]
    public void MouseAt1000HzMeetsItsDeclaredRate()
    {
        var kit = new RawInputTestKit();
        // At 1000 Hz the step is 1000 ticks, so 3 seconds give 3000 evenly spaced reports and
        // therefore zero jitter.
        kit.MoveMouse(MouseHandle, 1000, 3);

        var mouse = Assert.Single(kit.Aggregator.GetDevices());
        Assert.Equal(PollingDeviceKind.Mouse, mouse.Kind);
        Assert.Equal(MeasurementSource.RawInputMouse, mouse.Source);
        Assert.Equal(3000, mouse.TotalReports);
        Assert.Equal(1000, mouse.Sustained1sHz);
        Assert.Equal(1000, mouse.AverageHz);
        Assert.Equal(0, mouse.JitterMicroseconds);
        Assert.True(mouse.IsActive);
        var verdict = Verdict(kit, 1000);
        Assert.Equal(DiagnosisCode.MeetsExpectation, verdict.Headline!.Code);
    }

    [Fact]
    public void MouseBelowItsDeclaredRateGetsTheCausesAndReadErrorsComeFirst()
    {
        var kit = new RawInputTestKit();
        kit.MoveMouse(MouseHandle, 1000, 3);

        // Declaring 8000 Hz for a mouse that delivers 1000 yields several causes at once. None of
        // them is buffer loss while no read error has been recorded.
        var verdict = Verdict(kit, 8000);
        Assert.True(verdict.Has(DiagnosisCode.DeliveryAround1kHz));
        Assert.True(verdict.Has(DiagnosisCode.MotionInsufficient));
        Assert.True(verdict.Has(DiagnosisCode.BelowExpected));
        Assert.False(verdict.Has(DiagnosisCode.BufferLoss));

        // A single recorded read error is enough to put buffer loss ahead of the rate findings as
        // the headline.
        kit.Aggregator.Diagnostics.RecordError(122);
        Assert.Equal(DiagnosisCode.BufferLoss, Verdict(kit, 8000).Headline!.Code);
    }

    [Fact]
    public void SeveralCountsPerReportMeansTheDeviceItselfPollsSlowly()
    {
        var kit = new RawInputTestKit();
        // At 500 Hz with 6 counts each, the step is 2000 ticks, giving 500 reports in one second
        // and a mean of 6 counts per report.
        kit.MoveMouse(MouseHandle, 500, 1, counts: 6);

        var mouse = kit.Aggregator.GetDevices()[0];
        Assert.Equal(MotionPattern.LowPollingRate, mouse.Motion.Pattern);
        Assert.Equal(6, mouse.Motion.MeanCountsPerReport);
        Assert.True(Verdict(kit, 8000).Has(DiagnosisCode.DeviceLowRate));
    }

    [Fact]
    public void XInputGamepadIsJudgedByTheGamepadRule()
    {
        var kit = new RawInputTestKit();
        const nint pad = 0x20;
        // The registered path is what makes this handle a gamepad. An unnamed handle would get the
        // catalog's hex fallback.
        kit.Name(pad, @"\\?\HID#VID_045E&PID_028E&IG_00#1&2&3#{4d1e55b2-f16f-11cf-88cb-001111000030}");
        // 500 HID reports 2000 ticks apart make one second at 500 Hz. They are sent without
        // Begin/EndWmInput around them.
        for (var i = 0; i < 500; i++, kit.Now += 2_000)
            kit.Aggregator.Process(RawInputTestKit.Hid(pad, 16, 1), 1);

        var gamepad = Assert.Single(kit.Aggregator.GetDevices());
        Assert.Equal(PollingDeviceKind.Gamepad, gamepad.Kind);
        Assert.Equal(MeasurementSource.RawInputHid, gamepad.Source);
        // With no expected rate, the gamepad gets exactly one finding.
        Assert.Equal(DiagnosisCode.XInputProtocolLimit, Assert.Single(Verdict(kit, null).Findings).Code);
    }

    [Fact]
    public void ReportsWithoutMotionOrWhilePausedAreNotCountedAsSources()
    {
        var kit = new RawInputTestKit();
        // A report with zero motion creates no device but is still counted in the diagnostics.
        kit.Aggregator.Process(RawInputTestKit.Mouse(MouseHandle, 0, 0), 1);
        Assert.Empty(kit.Aggregator.GetDevices());
        Assert.Equal(1, kit.Aggregator.Diagnostics.Snapshot().NoMotionReports);

        kit.Aggregator.SetCapturePaused(true);
        kit.MoveMouse(MouseHandle, 1000, 1);
        Assert.Empty(kit.Aggregator.GetDevices());
        // While capture is paused the 1000 reports add nothing, and the total stays at the one
        // earlier report.
        Assert.Equal(1, kit.Aggregator.Diagnostics.Snapshot().TotalReports);
    }

    [Fact]
    public void IdleMouseKeepsItsSustainedPeakButStopsBeingActive()
    {
        var kit = new RawInputTestKit();
        kit.MoveMouse(MouseHandle, 1000, 2);
        // Moving the clock 3 s past the last report ends activity, while the measured rates are
        // kept.
        kit.Now += 3 * RawInputTestKit.TicksPerSecond;

        var mouse = kit.Aggregator.GetDevices()[0];
        Assert.False(mouse.IsActive);
        Assert.Equal(0, mouse.CurrentHz);
        Assert.Equal(1000, mouse.Sustained1sHz);
        Assert.Equal(1000, mouse.PeakHz);
        Assert.Equal(1000, mouse.AverageHz);
    }
}
