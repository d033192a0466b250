/*
 * Outcome of loading saved Super Boost state: a status, plus optional state and detail.
 */
using JaldeZo.Core.Models;
namespace JaldeZo.Services.Optimizer
{
    public sealed record SuperBoostStateLoadResult(SuperBoostStateLoadStatus Status, SuperBoostPersistedState? State = null, string? Detail = null);
}
