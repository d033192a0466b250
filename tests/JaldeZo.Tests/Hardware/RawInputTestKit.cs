/*
 * Builds WM_INPUT-style byte buffers sized to the running process's pointer width. It hands them
 * to a RawInputAggregator whose clock is the settable Now property, counted in microseconds. Tests
 * move Now themselves or through MoveMouse. Device paths are registered with Name before reports
 * are fed, so the catalog can describe those devices.
 */
using System.Buffers.Binary;
using JaldeZo.Services.Hardware;

namespace JaldeZo.Tests.Hardware;

/// <summary>
/// Builds WM_INPUT buffers in the native 64/32-bit layout and feeds them to a
/// <see cref="RawInputAggregator"/> on a microsecond test clock, as the Raw Input thread does.
/// </summary>
internal sealed class RawInputTestKit
{
    /// <summary>
    /// One tick is one microsecond, and this value is also the tick rate given to the aggregator.
    /// </summary>
    public const long TicksPerSecond = 1_000_000;
    private readonly Dictionary<nint, string> _paths = new();

    public RawInputTestKit()
    {
        // The lambda reads Now on every call, so changing Now moves the aggregator's clock.
        Aggregator = new RawInputAggregator(new Catalog(_paths), () => Now, TicksPerSecond);
    }

    public long Now { get; set; }

    public RawInputAggregator Aggregator { get; }

    public void Name(nint device, string path) => _paths[device] = path;

    /// <summary>One WM_INPUT per report at <paramref name="hz"/> for <paramref name="seconds"/>, each moving <paramref name="counts"/>.</summary>
    public void MoveMouse(nint device, int hz, double seconds, int counts = 1)
    {
        // Integer division: 1000 Hz gives 1000 ticks, but 3000 Hz gives 333, which yields slightly
        // more reports than hz × seconds.
        var step = TicksPerSecond / hz;
        var end = Now + (long)(seconds * TicksPerSecond);
        for (; Now < end; Now += step)
        {
            // Each report is wrapped as its own WM_INPUT message.
            Aggregator.BeginWmInput();
            Aggregator.Process(Mouse(device, counts, 0), 1);
            Aggregator.EndWmInput();
        }
    }

    public static byte[] Mouse(nint device, int dx, int dy)
    {
        // Type 0 is a mouse block. dx and dy sit 12 and 16 bytes into the 24-byte payload.
        var block = Block(0, device, 24);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(RawInputParser.HeaderSize + 12), dx);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(RawInputParser.HeaderSize + 16), dy);
        return block;
    }

    public static byte[] Hid(nint device, int reportSize, int count)
    {
        // Type 2 is HID. The payload starts with the report size and the report count, followed by
        // zeroed reports.
        var block = Block(2, device, 8 + reportSize * count);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(RawInputParser.HeaderSize), reportSize);
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(RawInputParser.HeaderSize + 4), count);
        return block;
    }

    private static byte[] Block(uint type, nint device, int payload)
    {
        var size = RawInputParser.HeaderSize + payload;
        // Rounds the buffer up to a multiple of the pointer size; for example, 45 bytes become 48
        // in a 64-bit process. The header still records the unrounded size.
        var block = new byte[(size + IntPtr.Size - 1) & ~(IntPtr.Size - 1)];
        BinaryPrimitives.WriteUInt32LittleEndian(block, type);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4), (uint)size);
        // The device handle follows type and size at offset 8 and takes the pointer's width.
        if (IntPtr.Size == 8) BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(8), device);
        else BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(8), (int)device);
        return block;
    }

    private sealed class Catalog(Dictionary<nint, string> paths) : IRawDeviceCatalog
    {
        public RawDeviceDescription Describe(nint device, RawDeviceKind kind)
        {
            // Unnamed handles get a hex path. The display name uses the decimal handle, so 0x10
            // becomes "dev16".
            var path = paths.GetValueOrDefault(device, $"0x{device:X}");
            return new RawDeviceDescription(path, $"dev{device}", kind);
        }
    }
}
