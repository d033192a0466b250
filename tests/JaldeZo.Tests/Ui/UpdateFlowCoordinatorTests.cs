/*
 * Drives the update coordinator through settable fakes for the update service, the host and the
 * dialogs. A check maps the service result or failure to a status and keeps the result, and
 * install uses that kept result: its URL goes to the download, and the payload is applied over the
 * host's executable path. The host is asked to shut down only when the apply reports success. Each
 * test keeps one coordinator for all its steps, because install depends on the earlier check on
 * the same instance.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;
using JaldeZo.Ui.Dialogs;
using JaldeZo.Ui.Lifecycle;
using JaldeZo.Ui.Logging;
using JaldeZo.Ui.Updates;

namespace JaldeZo.Tests.Ui;

public sealed class UpdateFlowCoordinatorTests
{
    private readonly FakeUpdates _service = new();
    private readonly FakeHost _host = new();
    private readonly FakeDialogs _dialogs = new();
    /// <summary>
    /// Each read builds a new coordinator over the shared fakes, so tests take it once into a local
    /// to keep its check state.
    /// </summary>
    private UpdateFlowCoordinator Coordinator => new(_service, _host, _dialogs, new NullAppLogger());

    [Fact]
    public async Task Check_MapsServiceResultToOutcome()
    {
        var coordinator = Coordinator;

        // An error result maps to CouldNotCheck without throwing.
        _service.Check = new UpdateCheckResult { HasError = true, ErrorMessage = "sin red" };
        Assert.Equal(UpdateCheckStatus.CouldNotCheck, (await coordinator.CheckAsync()).Status);

        // No update and no error gives UpToDate, and the message mentions the current version.
        _service.Check = new UpdateCheckResult { CurrentVersion = "1.0.0" };
        var upToDate = await coordinator.CheckAsync();
        Assert.Equal(UpdateCheckStatus.UpToDate, upToDate.Status);
        Assert.Contains("1.0.0", upToDate.Message);

        _service.Check = new UpdateCheckResult { IsUpdateAvailable = true, CurrentVersion = "1.0.0", LatestVersion = "1.1.0", DownloadUrl = "https://localhost/p.zip" };
        var available = await coordinator.CheckAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, available.Status);
        // The outcome carries the service's result object itself.
        Assert.Same(_service.Check, available.Result);

        // The service task now faults. The coordinator catches this and reports CouldNotCheck
        // rather than letting the exception escape.
        _service.CheckError = new HttpRequestException("caído");
        Assert.Equal(UpdateCheckStatus.CouldNotCheck, (await coordinator.CheckAsync()).Status);
    }

    [Fact]
    public async Task Install_RequiresAnAvailableCheck_AndClosesOnlyWhenApplied()
    {
        var coordinator = Coordinator;
        // Installing before any check that found an update fails straight away.
        Assert.Equal(UpdateInstallStatus.Failed, (await coordinator.DownloadAndApplyAsync(new Progress<UpdateDownloadProgress>())).Status);

        _service.Check = new UpdateCheckResult { IsUpdateAvailable = true, LatestVersion = "1.1.0", DownloadUrl = "https://localhost/p.zip" };
        await coordinator.CheckAsync();

        _service.Applies = false;
        _service.LastError = "firma no válida";
        // Apply returns false, so the result is Failed and its message is the service's LastError.
        var failed = await coordinator.DownloadAndApplyAsync(new Progress<UpdateDownloadProgress>());
        Assert.Equal(UpdateInstallStatus.Failed, failed.Status);
        Assert.Equal("firma no válida", failed.Message);
        Assert.False(_host.ShutdownRequested);

        _service.Applies = true;
        Assert.Equal(UpdateInstallStatus.Applied, (await coordinator.DownloadAndApplyAsync(new Progress<UpdateDownloadProgress>())).Status);
        // The download used the URL from the kept check result.
        Assert.Equal("https://localhost/p.zip", _service.DownloadedUrl);
        Assert.Equal(_host.CurrentExecutablePath, _service.AppliedOver);
        // Shutdown is requested only after a successful apply.
        Assert.True(_host.ShutdownRequested);

        // Cancelling the download maps to Cancelled, not Failed. ShutdownRequested stays true from
        // the step above.
        _service.DownloadError = new OperationCanceledException();
        Assert.Equal(UpdateInstallStatus.Cancelled, (await coordinator.DownloadAndApplyAsync(new Progress<UpdateDownloadProgress>())).Status);
    }

    /// <summary>
    /// Each property either controls one outcome or records what the coordinator passed in.
    /// </summary>
    private sealed class FakeUpdates : IAutoUpdateService
    {
        public UpdateCheckResult Check { get; set; } = new();
        public Exception? CheckError { get; set; }
        public Exception? DownloadError { get; set; }
        public bool Applies { get; set; }
        public string? DownloadedUrl { get; private set; }
        public string? AppliedOver { get; private set; }
        public string? LastError { get; set; }

        /// <summary>
        /// A set CheckError becomes a faulted task, which the coordinator sees when it awaits the
        /// check.
        /// </summary>
        public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default) =>
            CheckError is null ? Task.FromResult(Check) : Task.FromException<UpdateCheckResult>(CheckError);

        public Task<string> DownloadUpdatePayloadAsync(string downloadUrl, IProgress<UpdateDownloadProgress> progress, CancellationToken ct = default)
        {
            if (DownloadError is not null) return Task.FromException<string>(DownloadError);
            DownloadedUrl = downloadUrl;
            // Returns a fixed payload name, which is then handed to ApplyUpdateAsync.
            return Task.FromResult("paquete.zip");
        }

        public Task<bool> ApplyUpdateAsync(string payloadPath, string currentExecutablePath, CancellationToken ct = default)
        {
            AppliedOver = currentExecutablePath;
            return Task.FromResult(Applies);
        }
    }

    private sealed class FakeHost : IApplicationHost
    {
        public string CurrentExecutablePath => "JaldeZo.Ui.exe";
        public bool ShutdownRequested { get; private set; }
        public void Shutdown() => ShutdownRequested = true;
    }

    private sealed class FakeDialogs : IUserDialogs
    {
        /// <summary>
        /// Confirm answers no, yet install still reaches Applied, so the install path does not stop
        /// on a declined confirmation.
        /// </summary>
        public bool Confirm(string title, string message) => false;
        public void Info(string title, string message) { }
        public void Warning(string title, string message) { }
        public void Error(string title, string message) { }
    }
}
