using System.IO;
using JaldeZo.Ui.Services;

namespace JaldeZo.Ui.Platform;

/// <summary><see cref="IDriveCapacityProvider"/> sobre <see cref="DriveInfo"/>.</summary>
public sealed class SystemDriveCapacityProvider : IDriveCapacityProvider
{
    public IReadOnlyList<string> GetFixedDriveRoots() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();

    public DriveSpaceSummary? GetCapacity(string driveRoot)
    {
        try
        {
            var drive = new DriveInfo(driveRoot);
            if (!drive.IsReady)
            {
                return null;
            }

            return new DriveSpaceSummary
            {
                DriveLetter = drive.RootDirectory.FullName,
                VolumeLabel = string.IsNullOrEmpty(drive.VolumeLabel) ? "Disco Local" : drive.VolumeLabel,
                TotalBytes = drive.TotalSize,
                FreeBytes = drive.AvailableFreeSpace,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
