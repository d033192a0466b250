/*
 * Walks a buffer of back-to-back Raw Input blocks, each a native header followed by a payload, and
 * reports mouse and HID blocks to a sink. Parse reads each header's type and size, stops at the
 * first size that is smaller than a header or runs past the buffer, and can record each block's
 * start offset. Dispatch turns mouse deltas into one motion magnitude and checks HID report counts
 * before reporting. Nothing is kept between calls.
 */
using System.Buffers.Binary;

namespace JaldeZo.Services.Hardware;

/// <summary>
/// Parsea el buffer de un <c>WM_INPUT</c> (<c>RAWINPUTHEADER</c> + cabecera
/// especializada + datos). Función pura sobre spans para poder probar formas
/// reales de cabecera 64-bit con buffers alineados a 8 bytes.
/// </summary>
public static class RawInputParser
{
    private const uint TypeMouse = 0;
    private const uint TypeHid = 2;
    private const int MouseDataSize = 24;
    private const int MouseMoveAbsolute = 0x01;
    private const int MouseLastXOffset = 12;
    private const int MouseLastYOffset = 16;
    private const int HidPrefixSize = 8; // dwSizeHid + dwCount

    /// <summary>Bytes de la cabecera nativa (RAWINPUTHEADER).</summary>
    public static int HeaderSize => 8 + 2 * IntPtr.Size;

    /// <summary>Itera los bloques. Devuelve cuántos se procesaron.</summary>
    public static int Parse(ReadOnlySpan<byte> data, int maxBlocks, IRawReportSink sink, Span<int> offsets = default)
    {
        // Type and size take 8 bytes, then two pointer-sized fields: 16 bytes in a 32-bit process,
        // 24 in a 64-bit one.
        var headerSize = HeaderSize;
        var cursor = 0;
        var processed = 0;

        // The cursor >= 0 check ends the loop if alignment ever wraps the int past its maximum.
        while (processed < maxBlocks && cursor >= 0 && cursor + headerSize <= data.Length)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(data[cursor..]);
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[(cursor + 4)..]);

            // Comparing against the bytes left, rather than adding cursor and size, cannot
            // overflow; a size above int.MaxValue turns negative after the cast and fails the
            // first test.
            if (size < headerSize || size > data.Length - cursor)
            {
                break; // bloque corrupto: no se puede seguir sin mirar fuera del buffer.
            }

            // With the default empty span no offsets are recorded, and blocks beyond its length
            // are still parsed.
            if (processed < offsets.Length)
            {
                offsets[processed] = cursor;
            }

            processed++;

            // The device handle begins at byte 8 of the header.
            var device = ReadHandle(data[(cursor + 8)..]);
            var payload = data.Slice(cursor + headerSize, size - headerSize);
            Dispatch(type, device, payload, sink);

            // Blocks start on pointer-size boundaries: in a 64-bit process a 42-byte block at 0
            // puts the next block at 48.
            cursor = AlignUp(cursor + size);
        }

        return processed;
    }

    private static void Dispatch(uint type, nint device, ReadOnlySpan<byte> payload, IRawReportSink sink)
    {
        if (type == TypeMouse && payload.Length >= MouseDataSize)
        {
            // RAWMOUSE: usFlags, botones y ulRawButtons preceden a lLastX y lLastY.
            var dx = BinaryPrimitives.ReadInt32LittleEndian(payload[MouseLastXOffset..]);
            var dy = BinaryPrimitives.ReadInt32LittleEndian(payload[MouseLastYOffset..]);
            var hasMotion = dx != 0 || dy != 0;

            // A mouse block always counts as one report, with motion only when either delta is
            // nonzero.
            sink.OnReport(device, RawDeviceKind.Mouse, 1, hasMotion);
            if (hasMotion)
            {
                // Bit 0 of the flags word at payload offset 0 marks absolute coordinates.
                var absolute = (BinaryPrimitives.ReadUInt16LittleEndian(payload) & MouseMoveAbsolute) != 0;
                // The sum is taken in long so that Math.Abs of int.MinValue cannot overflow: dx -3
                // and dy 4 give 7.
                sink.OnMouseMotion(device, Math.Abs((long)dx) + Math.Abs((long)dy), absolute);
            }
        }
        else if (type == TypeHid && payload.Length >= HidPrefixSize)
        {
            long reportSize = BinaryPrimitives.ReadUInt32LittleEndian(payload);
            long reportCount = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);

            // Capping the count at int.MaxValue makes the later cast safe and keeps size times
            // count inside long, even for the largest uint size.
            if (reportCount is > 0 and <= int.MaxValue
                && reportSize is > 0 && reportSize * reportCount <= payload.Length - HidPrefixSize)
            {
                // HID blocks are always reported with motion set.
                sink.OnReport(device, RawDeviceKind.Hid, (int)reportCount, hasMotion: true);
            }
        }
    }

    /// <summary>
    /// Reads 8 or 4 bytes, matching the pointer size of the running process.
    /// </summary>
    private static nint ReadHandle(ReadOnlySpan<byte> span)
        => IntPtr.Size == 8
            ? new nint(BinaryPrimitives.ReadInt64LittleEndian(span))
            : new nint(BinaryPrimitives.ReadInt32LittleEndian(span));

    private static int AlignUp(int value)
    {
        // In a 64-bit process the mask is 7, so 41 rounds up to 48 and 48 stays 48.
        var alignment = IntPtr.Size - 1;
        return (value + alignment) & ~alignment;
    }
}
