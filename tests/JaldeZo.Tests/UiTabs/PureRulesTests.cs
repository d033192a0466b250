/*
 * Checks three rules that need no platform access: how debloat reports classify and word a run,
 * how the lasso mode and priority follow the power plan, and how processes are classified before
 * they can be killed.
 */
using System.Diagnostics;
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.ViewModels;

namespace JaldeZo.Tests.UiTabs;

public sealed class PureRulesTests
{
    [Fact]
    public void DebloatReportNeverCallsAFailedRunASuccess()
    {
        // Two failed keys and three errors. The failure count shown comes from FailedKeys, not
        // Errors.
        var failed = new DebloatOperationResult { Success = false, FailedKeys = ["a", "b"], Errors = ["e1", "e2", "e3"] };
        // With zero applied and Success false, the kind is Failure.
        var none = DebloatReportBuilder.Build("Seleccionados", "aplicar", "aplicados", "ok", 0, failed);
        Assert.Equal(DebloatOutcomeKind.Failure, none.Kind);
        Assert.Contains("(2 con fallo)", none.Status);

        // Three applied alongside failures gives Partial, with applied, failed and warning counts
        // in the status.
        var some = DebloatReportBuilder.Build("Seleccionados", "aplicar", "aplicados", "ok", 3, failed with { Warnings = ["w"] });
        Assert.Equal(DebloatOutcomeKind.Partial, some.Kind);
        Assert.Contains("3 aplicados, 2 con fallo, 1 con aviso", some.Status);

        // A successful run uses the given success text verbatim as its status.
        var clean = DebloatReportBuilder.Build("Seleccionados", "aplicar", "aplicados", "ok", 3, new DebloatOperationResult { Success = true });
        Assert.Equal(("ok", DebloatOutcomeKind.Success), (clean.Status, clean.Kind));

        // With 20 errors the message lists 14 and ends the list with "6 más", followed by the log
        // path.
        string message = DebloatReportBuilder.DialogMessage(
            some with { Errors = Enumerable.Range(0, 20).Select(i => "e" + i).ToList() }, "log.txt");
        Assert.Contains("… y 6 más.", message);
        Assert.EndsWith("log.txt", message);
    }

    /// <summary>
    /// EcoMeetings stays Eco even at 100% CPU. GamerUltimate drops to Eco at 70% and to Balanced at
    /// 90%, and only GamerUltimate at 100% gives Gamer with High priority. ForegroundBoost is on
    /// for every mode except Eco.
    /// </summary>
    [Theory]
    [InlineData(PowerProfileType.EcoMeetings, "Plan", 100, LassoMode.Eco, ProcessPriorityClass.Normal)]
    [InlineData(PowerProfileType.GamerUltimate, "Plan", 70, LassoMode.Eco, ProcessPriorityClass.Normal)]
    [InlineData(PowerProfileType.GamerUltimate, "Plan", 90, LassoMode.Balanced, ProcessPriorityClass.AboveNormal)]
    [InlineData(PowerProfileType.Balanced, "Plan", 100, LassoMode.Balanced, ProcessPriorityClass.AboveNormal)]
    [InlineData(PowerProfileType.GamerUltimate, "Plan", 100, LassoMode.Gamer, ProcessPriorityClass.High)]
    public void LassoFollowsThePowerPlan(PowerProfileType type, string name, int maxCpu, LassoMode mode, ProcessPriorityClass priority)
    {
        var profile = new PowerProfileInfo { ProfileType = type, Name = name, SchemeGuid = "g", MinProcessorState = 5, MaxProcessorState = maxCpu };
        LassoDecision decision = LassoIntelligence.Decide(profile);
        Assert.Equal((mode, priority, mode != LassoMode.Eco), (decision.Mode, decision.Priority, decision.ForegroundBoost));
    }

    /// <summary>
    /// Pid 4 is always protected. csrss is protected only inside the Windows folder, and the same
    /// name under Downloads is allowed. Explorer is a session component, and MsMpEng under the
    /// /Defender root is protected. Pid 42 matches the fifth argument and is protected.
    /// </summary>
    [Theory]
    [InlineData(4, "whatever", null, ProcessKillRisk.Protected)]
    [InlineData(100, "csrss.exe", "/Windows/System32/csrss.exe", ProcessKillRisk.Protected)]
    [InlineData(100, "csrss.exe", "/Users/me/Downloads/csrss.exe", ProcessKillRisk.Allowed)]
    [InlineData(100, "explorer.exe", "/Windows/explorer.exe", ProcessKillRisk.SessionComponent)]
    [InlineData(100, "MsMpEng", "/Defender/MsMpEng.exe", ProcessKillRisk.Protected)]
    [InlineData(42, "editor.exe", "/Apps/editor.exe", ProcessKillRisk.Protected)]
    [InlineData(100, "editor.exe", "/Apps/editor.exe", ProcessKillRisk.Allowed)]
    public void CriticalProcessGuardClassifiesByPidNameAndLocation(int pid, string name, string? path, ProcessKillRisk expected) =>
        Assert.Equal(expected, CriticalProcessGuard.Classify(pid, name, path, 42, "/Windows", ["/Defender"]));
}
