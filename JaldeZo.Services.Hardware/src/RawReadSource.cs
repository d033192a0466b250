namespace JaldeZo.Services.Hardware;

/// <summary>
/// Which Raw Input read path delivered a sample; the two paths may observe different rates.
/// </summary>
public enum RawReadSource
{
    /// <summary><c>GetRawInputBuffer</c> — bulk buffered reads.</summary>
    Buffer,

    /// <summary><c>GetRawInputData</c>, one report at a time.</summary>
    Single,
}
