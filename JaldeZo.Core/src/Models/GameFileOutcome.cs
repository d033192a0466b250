/*
 * A file path paired with its outcome status and an optional reason.
 */
namespace JaldeZo.Core.Models;

public sealed record GameFileOutcome(string FilePath, GameFileOutcomeStatus Status, string? Reason);
