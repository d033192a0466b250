/*
 * Exercises the input probe's text output on mice moved through RawInputTestKit and on hand-built
 * device records. It covers the CSV header and rows read back as a host run and relabeled, the
 * per-second block and summary, the rule for two interfaces of one mouse, the host-comparison
 * rules, and the ordering of the device list.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Hardware.Diagnostics;

namespace JaldeZo.Tests.Hardware;

/// <summary>The probe's report, CSV and host-comparison pieces on measured and hand-made devices.</summary>
public sealed class DiagnosticFormatterTests
{
    /// <summary>
    /// Uses the path for both of its first two fields and the same rate for every rate argument and
    /// for Sustained1sHz, so only the path and the report count differ between devices.
    /// </summary>
    private static DevicePollingInfo Mouse(string path, long reports, double sustainedHz) =>
        new(path, path, "Ratón", PollingDeviceKind.Mouse, sustainedHz, sustainedHz, sustainedHz, reports, 0, true, MeasurementSource.RawInputMouse)
        {
            Sustained1sHz = sustainedHz,
        };

    [Fact]
    public void CsvRowsMatchTheHeaderAndReadBackAsAHostRun()
    {
        var kit = new RawInputTestKit();
        var lines = new List<string> { DiagnosticReportFormatter.CsvHeader };
        // Each pass moves the mouse for one more second and appends that second's rows under the
        // one header. Two passes give 2000 reports in total and 1000 in second 2.
        for (var second = 1; second <= 2; second++)
        {
            kit.MoveMouse(0x10, 1000, 1);
            lines.AddRange(DiagnosticReportFormatter.CsvRows(second, kit.Aggregator.GetDevices(), kit.Aggregator.Diagnostics.Snapshot(), new HostCsvContext("window", 0.5, null)));
        }

        // Every row must split into as many fields as the header, with quoted fields respected by
        // SplitLine.
        var columns = ProbeCsv.SplitLine(lines[0]).Count;
        Assert.All(lines.Skip(1), row => Assert.Equal(columns, ProbeCsv.SplitLine(row).Count));
        var run = ProbeCsv.ReadHostRun(lines);
        Assert.Equal(2000, run.Summary!.Reports);
        Assert.Equal(1000, run.MouseReportsBySecond[2]);

        // Relabel swaps the label for "message" and puts the function's pair in the next two
        // fields. The second number is expected with two decimals, so the first nine fields end
        // ",message,0.25,1.00".
        var relabeled = ProbeCsv.Relabel(lines, "message", _ => (0.25, 1.0));
        Assert.EndsWith(",message,0.25,1.00", string.Join(',', ProbeCsv.SplitLine(relabeled[1]).Take(9)));
    }

    [Fact]
    public void SecondBlockAndSummaryDescribeTheMouseAndItsVerdict()
    {
        var kit = new RawInputTestKit();
        // Two counts per report, so the block below is expected to show 2.00 counts per report
        // beside a cm/s figure.
        kit.MoveMouse(0x10, 1000, 2, counts: 2);
        var devices = kit.Aggregator.GetDevices();
        var capture = kit.Aggregator.Diagnostics.Snapshot();

        // The empty capture is passed as the earlier snapshot, so the block covers everything
        // captured so far and reports 2000 reports per second.
        var block = DiagnosticReportFormatter.FormatSecondBlock(RawInputCaptureDiagnostics.Empty, capture, devices, 800, HostCsvContext.Legacy);
        Assert.Contains("informes/s: 2000", block[0]);
        Assert.Contains(block, line => line.Contains("cuentas/informe: 2.00") && line.Contains("cm/s"));

        // The declared rate of 1000 Hz goes into the verdict heading. The mouse is expected to
        // reach at least 90 % of that rate.
        var summary = DiagnosticReportFormatter.FormatSummary(devices, capture, new MouseQueueSettings(null, null), 1000);
        Assert.Contains(summary, line => line.StartsWith("  [Ratón]"));
        Assert.Contains("VEREDICTO (tasa declarada: 1000 Hz)", summary);
        Assert.Contains(summary, line => line.Contains("alcanza al menos el 90 %"));
    }

    [Fact]
    public void TwoInterfacesOfOneMouseAtDifferentRatesAreFlagged()
    {
        // Both paths share vendor and product ids but differ in interface, MI_00 and MI_01. They
        // run at 1000 and 500 Hz, which is expected to give MultipleInterfaces.
        var finding = MultiInterfaceRule.Evaluate(
        [
            Mouse(@"\\?\HID#VID_1532&PID_00B7&MI_00#a", 8000, 1000),
            Mouse(@"\\?\HID#VID_1532&PID_00B7&MI_01#b", 3000, 500),
        ]);

        Assert.Equal(DiagnosisCode.MultipleInterfaces, finding!.Code);
    }

    [Fact]
    public void HostComparisonNeedsTheForegroundAndSkipsAMissingReceiver()
    {
        var window = new HostRunSummary(1000, 1100, 5000);
        var slow = new HostRunSummary(400, 450, 2000);

        // The same two runs give BackgroundInputLimited when the third value is 0.9 and
        // HostComparisonInconclusive when it is 0.5. With no second run, no finding is returned at
        // all.
        Assert.Equal(DiagnosisCode.BackgroundInputLimited,
            Assert.Single(BackgroundInputRules.Evaluate(new HostComparisonInput(window, slow, 0.9, []))).Code);
        Assert.Equal(DiagnosisCode.HostComparisonInconclusive,
            Assert.Single(BackgroundInputRules.Evaluate(new HostComparisonInput(window, slow, 0.5, []))).Code);
        Assert.Empty(BackgroundInputRules.Evaluate(new HostComparisonInput(window, null, 0.9, [])));
    }

    [Fact]
    public void DeviceListPutsIdentifiedDevicesFirst()
    {
        // The unidentified device is listed first but is expected after the identified one. The
        // identified device's line carries its vendor:product pair and product name, and the other
        // gets the "no product name" text. The output is five lines.
        var lines = RawDeviceListFormatter.Format(
        [
            new RawDeviceListEntry("HID", @"\\?\ROOT#SYSTEM#0001", null),
            new RawDeviceListEntry("Ratón", @"\\?\HID#VID_046D&PID_C08B&MI_00#x", "G502"),
        ]);

        Assert.Equal(5, lines.Count);
        Assert.Contains("046D:C08B", lines[1]);
        Assert.Contains("G502", lines[1]);
        Assert.Contains("(sin nombre de producto)", lines[3]);
    }
}
