/*
 * Positional record for one registry search match; value name and value may be null.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public record RegistrySearchResult(
    string KeyPath,
    string? ValueName,
    object? Value,
    RegistryMatchType MatchType);
