using System.Threading;
using System.Threading.Tasks;
using JaldeZo.Core.Models;
using JaldeZo.Services.Uninstaller;

namespace JaldeZo.Ui.Uninstall;

/// <summary>
/// Adapts the concrete <see cref="DeepUninstallerService"/> to the purge-capable port.
/// A pure pass-through: the service already satisfies every member, this just gives the
/// view-model a testable seam over a service whose collaborators are all I/O.
/// </summary>
public sealed class DeepUninstallerAdapter : IPurgeCapableUninstaller {
  private readonly DeepUninstallerService _service;

  /// <summary>
  /// The service is stored as given; every member forwards to it with the same arguments and
  /// cancellation token.
  /// </summary>
  public DeepUninstallerAdapter(DeepUninstallerService service) {
    _service = service;
  }

  /// <summary>
  /// Returns the service's task directly, so exceptions and cancellation surface exactly as the
  /// service raises them.
  /// </summary>
  public Task<PurgePlan> PlanPurgeAsync(InstalledApplication app, CancellationToken ct)
    => _service.PlanPurgeAsync(app, ct);

  public Task<DeepUninstallReport> UninstallAsync(
    InstalledApplication app,
    ResidualSelection selection,
    DeepUninstallOptions options,
    CancellationToken ct)
    => _service.UninstallAsync(app, selection, options, ct);

  /// <summary>
  /// The bool result is the service's own answer, passed through unchanged.
  /// </summary>
  public Task<bool> RollbackUninstallAsync(string rollbackFilePath, CancellationToken ct)
    => _service.RollbackUninstallAsync(rollbackFilePath, ct);
}
