/*
 * Record bundling an app name, optional publisher, install location and GUIDs for a residual
 * search.
 */
using JaldeZo.Core.Interfaces;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Uninstaller;

public sealed record ResidualQuery(
    string AppName,
    string? Publisher,
    string? InstallLocation,
    IReadOnlyList<string> Guids);
