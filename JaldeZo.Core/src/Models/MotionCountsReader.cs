namespace JaldeZo.Core.Models;

/// <summary>
/// Shape of the motion-counts histogram shared by the reader and <see cref="MotionCountsInfo"/>.
/// </summary>
public static class MotionCountsReader
{
    /// <summary>
    /// Reports of 1 / 2 / 3-4 / 5-8 / 9-16 / more than 16 counts.
    /// </summary>
    public const int Buckets = 6;
}
