/*
 * Checks the uninstall-then-purge flow. A first pass runs the official uninstaller with no
 * leftovers selected. Only after that pass succeeds and the plan holds leftovers is the user
 * prompted, and the chosen leftovers are purged in a second pass without the uninstall commands. A
 * single fake plays uninstaller, prompt and dispatcher and records every uninstall call.
 */
using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;
using JaldeZo.Ui.Platform;
using JaldeZo.Ui.Uninstall;

namespace JaldeZo.Tests.UiTabs;

public sealed class UninstallPurgeCoordinatorTests
{
    /// <summary>
    /// The dispatcher part runs actions inline, so prompts happen synchronously within the test.
    /// </summary>
    private sealed class Fake : IPurgeCapableUninstaller, IPurgeSelectionPrompt, IUiDispatcher
    {
        public List<(InstalledApplication App, ResidualSelection Selection, DeepUninstallOptions Options)> Calls { get; } = new();
        public PurgePlan? Plan { get; set; }
        public ResidualSelection? Answer { get; set; }
        public bool FailFirst { get; set; }
        public int Prompts { get; private set; }

        /// <summary>
        /// Plan! assumes the test set a plan; every test here does.
        /// </summary>
        public Task<PurgePlan> PlanPurgeAsync(InstalledApplication app, CancellationToken ct) => Task.FromResult(Plan!);

        public Task<DeepUninstallReport> UninstallAsync(InstalledApplication app, ResidualSelection selection, DeepUninstallOptions options, CancellationToken ct)
        {
            Calls.Add((app, selection, options));
            // FailFirst fails only the first call, leaving any later pass to succeed.
            bool ok = !(FailFirst && Calls.Count == 1);
            return Task.FromResult(new DeepUninstallReport
            {
                Plan = Plan,
                Result = new UninstallResult { AppName = app.DisplayName, Success = ok, CompletedPhases = [], ErrorMessage = ok ? null : "falló" },
            });
        }

        public Task<bool> RollbackUninstallAsync(string rollbackFilePath, CancellationToken ct) => Task.FromResult(true);

        /// <summary>
        /// A null Answer stands for the user cancelling the selection.
        /// </summary>
        public ResidualSelection? Prompt(PurgePlan plan, string quarantineRoot)
        {
            Prompts++;
            return Answer;
        }

        public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
        {
            action();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Both uninstall commands are set so the test can show the second pass clears them.
    /// </summary>
    private static readonly InstalledApplication App = new()
    {
        DisplayName = "Editor", Source = default, UninstallString = "\"C:\\Editor\\uninstall.exe\"", QuietUninstallString = "\"C:\\Editor\\uninstall.exe\" /S",
    };

    /// <summary>
    /// A new coordinator each run, with the same fake in all three roles.
    /// </summary>
    private static Task<UninstallPurgeOutcome> Run(Fake fake) => new UninstallPurgeCoordinator(fake, fake, fake).RunAsync(App, null, CancellationToken.None);

    [Fact]
    public async Task SelectedLeftoversArePurgedInASecondPassWithoutTheOfficialUninstaller()
    {
        // The plan holds a folder and a registry key, and the user keeps only the folder.
        var fake = new Fake
        {
            Plan = new PurgePlan { AppName = "Editor", Directories = ["C:\\Editor"], RegistryKeys = ["HKCU\\Software\\Editor"] },
            Answer = new ResidualSelection { Directories = ["C:\\Editor"] },
        };

        UninstallPurgeOutcome outcome = await Run(fake);

        Assert.Equal(UninstallPurgeStatus.LeftoversCleaned, outcome.Status);
        Assert.Equal(2, fake.Calls.Count);
        // The first pass purges nothing and does not waive the restore point.
        Assert.True(fake.Calls[0].Selection.IsEmpty);
        Assert.False(fake.Calls[0].Options.AllowWithoutRestorePoint);
        // Both commands are null in the second pass, so the official uninstaller does not run
        // again.
        Assert.Equal((null, null), (fake.Calls[1].App.UninstallString, fake.Calls[1].App.QuietUninstallString));
        Assert.Same(fake.Answer, fake.Calls[1].Selection);
        // The second pass waives the restore point and quarantines under the default root.
        Assert.True(fake.Calls[1].Options.AllowWithoutRestorePoint);
        Assert.Equal(DeepUninstallerService.DefaultQuarantineRoot, fake.Calls[1].Options.QuarantineRoot);
    }

    [Fact]
    public async Task NothingIsPurgedWhenTheUninstallFailsLeavesNothingOrTheUserCancels()
    {
        // A failed first pass skips the prompt entirely.
        var failed = new Fake { FailFirst = true, Plan = new PurgePlan { AppName = "Editor", Files = ["a"] } };
        Assert.Equal(UninstallPurgeStatus.UninstallFailed, (await Run(failed)).Status);
        Assert.Equal(0, failed.Prompts);

        // A plan with no entries reports NoLeftoversFound without prompting.
        var clean = new Fake { Plan = new PurgePlan { AppName = "Editor" } };
        Assert.Equal(UninstallPurgeStatus.NoLeftoversFound, (await Run(clean)).Status);
        Assert.Equal(0, clean.Prompts);

        // Answer stays null, so the flow stops after the first pass.
        var cancelled = new Fake { Plan = new PurgePlan { AppName = "Editor", Files = ["a"] } };
        Assert.Equal(UninstallPurgeStatus.SelectionCancelled, (await Run(cancelled)).Status);
        Assert.Single(cancelled.Calls);
    }
}
