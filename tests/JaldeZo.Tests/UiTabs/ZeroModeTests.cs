/*
 * Checks how Zero Mode sorts running processes into locked, protected and closable groups. It also
 * groups helper processes under one app and runs a whole session: review, graceful close, force
 * close of survivors, a report, then saving and launching a reopen list. Everything runs on the
 * in-memory fakes, so waits take no time.
 */
using JaldeZo.Ui.ZeroMode;

namespace JaldeZo.Tests.UiTabs;

public sealed class ZeroModeTests
{
    [Fact]
    public void ClassifierProtectsWhatMustStayAndOffersTheRest()
    {
        var fakes = new ZeroModeFakes();
        // Pid 42 matches the classifier's context, the hidden process has no path, and only
        // game.exe passes the game detector.
        var snapshots = new[]
        {
            fakes.Add(42, "jaldezo.exe", "/Program Files/JaldeZo/jaldezo.exe"),
            fakes.Add(12, "csrss.exe", "/Windows/System32/csrss.exe"),
            fakes.Add(14, "hidden.exe", null),
            fakes.Add(13, "game.exe", "/Games/Shooter/game.exe"),
            fakes.Add(15, "openvpn.exe", "/Program Files/OpenVPN/openvpn.exe"),
            fakes.Add(10, "editor.exe", "/Program Files/Editor/editor.exe"),
        };

        // The empty dictionary passes no per-process choices.
        var byPid = fakes.Classifier().Classify(snapshots, new Dictionary<string, bool>()).ToDictionary(c => c.Process.ProcessId);

        Assert.Equal((ZeroModeCategory.Own, true), (byPid[42].Category, byPid[42].IsLocked));
        Assert.Equal((ZeroModeCategory.WindowsCritical, true), (byPid[12].Category, byPid[12].IsLocked));
        // A process with no path and no window is treated as Windows-critical and locked.
        Assert.Equal((ZeroModeCategory.WindowsCritical, true), (byPid[14].Category, byPid[14].IsLocked));
        Assert.Equal((ZeroModeCategory.GameRunning, true), (byPid[13].Category, byPid[13].IsProtected));
        // VPN processes are protected, and their category is not forcible, unlike a plain user
        // program.
        Assert.Equal((ZeroModeCategory.VpnRemote, true), (byPid[15].Category, byPid[15].IsProtected));
        Assert.Equal((ZeroModeCategory.UserProgram, false), (byPid[10].Category, byPid[10].IsProtected));
        Assert.True(ZeroModeForcer.CanForce(byPid[10].Category));
        Assert.False(ZeroModeForcer.CanForce(byPid[15].Category));
    }

    [Fact]
    public void GrouperJoinsChildrenAndInstallFolderIntoOneApp()
    {
        var fakes = new ZeroModeFakes();
        fakes.Add(20, "chat.exe", "/Program Files/Chat/chat.exe");
        fakes.Add(21, "helper.exe", "/Program Files/Chat/bin/helper.exe");
        fakes.Add(22, "tool.exe", "/Users/me/Downloads/tool.exe", parent: 20);
        fakes.Add(23, "other.exe", "/Program Files/Other/other.exe");
        // helper.exe loses its visible window, but it should still group by its install folder.
        fakes.Running[1] = fakes.Running[1] with { VisibleWindow = false };

        var classified = fakes.Classifier().Classify(fakes.Running);

        // Two groups: the chat processes and other.exe.
        Assert.Equal(2, classified.Select(c => c.AppGroupKey).Distinct().Count());
        // helper joins through the Chat install folder even from a subfolder, and tool joins
        // through parent pid 20 despite living in Downloads. The key is the lowercased main
        // executable path.
        Assert.All(classified.Where(c => c.Process.ProcessId != 23), c => Assert.Equal("/program files/chat/chat.exe", c.AppGroupKey));
        // The display name matches the install folder name.
        Assert.Equal("Chat", classified.First(c => c.Process.ProcessId == 21).DisplayAppName);
    }

    [Fact]
    public async Task SessionClosesForcesReportsAndReopens()
    {
        var fakes = new ZeroModeFakes();
        fakes.Add(42, "jaldezo.exe", "/Program Files/JaldeZo/jaldezo.exe");
        fakes.Add(10, "editor.exe", "/Program Files/Editor/editor.exe");
        fakes.Add(11, "stubborn.exe", "/Program Files/Stubborn/stubborn.exe");
        fakes.Add(13, "game.exe", "/Games/Shooter/game.exe");
        // stubborn.exe will ignore the close request.
        fakes.IgnoreClose.Add(11);
        var session = fakes.Session();

        await session.ReviewAsync(CancellationToken.None);
        Assert.Equal(ZeroModeStage.Review, session.Stage);
        // Own and game processes are excluded from the closable list.
        Assert.Equal(new[] { "editor.exe", "stubborn.exe" }, session.Programs.Where(p => !p.IsProtected).Select(p => p.Name).Order());

        // Two-second and 500 ms waits pass instantly on the fake clock. stubborn.exe survives, so
        // the session moves to ForceDecision.
        await session.CloseGracefullyAsync(new ZeroModeCloseOptions(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(500)), null, CancellationToken.None);
        Assert.Equal(ZeroModeStage.ForceDecision, session.Stage);
        ZeroModeProgram survivor = Assert.Single(session.Survivors);
        Assert.Equal("stubborn.exe", survivor.Name);

        await session.ForceCloseAsync([survivor.Key], null, CancellationToken.None);
        Assert.Equal(ZeroModeStage.Report, session.Stage);
        ZeroModeReport report = session.Report!;
        // Two closed, counting the one forced, and one kept.
        Assert.Equal("Se cerraron 2 apps (1 a la fuerza). Se conservó 1.", report.Summary);
        // Closed and Forced are separate lists, so the forced pid appears only in Forced.
        Assert.Equal(new[] { 10 }, report.Closed.Select(r => r.Process.Process.ProcessId));
        Assert.Equal(new[] { 11 }, report.Forced.Select(r => r.Process.Process.ProcessId));
        Assert.DoesNotContain(fakes.Running, p => p.ProcessId is 10 or 11);
        // The protected game keeps running.
        Assert.Contains(fakes.Running, p => p.ProcessId == 13);

        // Candidates keep the original path case, in close order.
        Assert.Equal(new[] { "/Program Files/Editor/editor.exe", "/Program Files/Stubborn/stubborn.exe" },
            session.ReopenCandidates.Select(c => c.ExecutablePath));
        var marked = session.ReopenCandidates.Take(1).Select(c => c with { IsMarked = true }).ToList();
        Assert.True(session.SaveReopenProfile(marked));
        // The saved profile stores lowercased paths.
        Assert.Equal(new[] { "/program files/editor/editor.exe" }, fakes.Settings.ReopenPaths);
        Assert.All(session.ReopenSelected(marked), r => Assert.True(r.Success));
        // The launch uses the candidate's original-case path.
        Assert.Equal(new[] { "/Program Files/Editor/editor.exe" }, fakes.Launched);
    }
}
