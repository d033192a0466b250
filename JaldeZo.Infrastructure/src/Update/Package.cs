/*
 * Records pairing a file target with its source and hash, or with its backup.
 */
namespace JaldeZo.Infrastructure.Update;

public sealed record PackageFile(string Source, string Target, string? Sha256);

public sealed record SwappedFile(string Target, string? BackupPath);
