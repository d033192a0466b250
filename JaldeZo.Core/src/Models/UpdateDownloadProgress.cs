namespace JaldeZo.Core.Models;

/// <summary>Download progress of an update package: a percentage from 0 to 100 and a status line.</summary>
public sealed record UpdateDownloadProgress(double Percentage, string StatusText);
