/*
 * Contract for launching a target string asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace JaldeZo.Services.Uninstaller;

public interface IShellLauncher
{
    Task LaunchAsync(string target, CancellationToken cancellationToken);
}
