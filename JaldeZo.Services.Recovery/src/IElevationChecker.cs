/*
 * Contract exposing a single synchronous yes/no elevation check.
 */
namespace JaldeZo.Services.Recovery;

public interface IElevationChecker
{
    bool IsElevated();
}
