/*
 * Describes a quarantine: app name, GUID strings, UTC timestamp, folder, registry backup file
 * names, and entries pairing each original path with its quarantine path.
 */
using System;
using System.Collections.Generic;
namespace JaldeZo.Services.Uninstaller;

public sealed record PurgeManifest
{
    /// <summary>
    /// Defaults to 2 unless set at initialization.
    /// </summary>
    public int Version { get; init; } = 2;
    public string AppName { get; init; } = string.Empty;
    public List<string> Guids { get; init; } = new();
    public DateTime TimestampUtc { get; init; }
    public string QuarantineFolder { get; init; } = string.Empty;
    public List<string> RegistryBackupFiles { get; init; } = new();
    public List<QuarantineEntry> Items { get; init; } = new();
}

public sealed record QuarantineEntry( string OriginalPath, string QuarantinePath, bool IsDirectory );
