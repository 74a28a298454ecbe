using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace WpdConverter.Core.Conversion.Sam;

/// <summary>
/// Unpacks files squeezed by Microsoft's COMPRESS.EXE ("SZDD"), as Ami Pro documents shipped on
/// install disks often were.
/// </summary>
internal static class SamSzddDecompressor
{
    private const int HeaderLength = 14;
    private const int WindowSize = 4096;

    private static ReadOnlySpan<byte> Magic => [0x53, 0x5A, 0x44, 0x44, 0x88, 0xF0, 0x27, 0x33];

    /// <summary>True for the SZDD magic followed by compression mode 'A', the only mode defined.</summary>
    public static bool IsSzddCompressed(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderLength && data.StartsWith(Magic) && data[8] == 'A';

    /// <summary>
    /// Unpacks the LZSS stream. False for a header that is not SZDD, a stated length the data
    /// cannot hold, or data that ends before the stated length is reached.
    /// </summary>
    public static bool TryDecompress(ReadOnlySpan<byte> data, [NotNullWhen(true)] out byte[]? decompressed)
    {
        decompressed = null;
        if (!IsSzddCompressed(data))
        {
            return false;
        }

        // At best 8 tokens of 18 bytes come from 17 input bytes, so a larger stated length is a
        // corrupt header; refusing it keeps a bad file from asking for gigabytes.
        var length = BinaryPrimitives.ReadUInt32LittleEndian(data[10..]);
        if (length > (ulong)(data.Length - HeaderLength) * 9)
        {
            return false;
        }

        var output = new byte[length];
        Span<byte> window = stackalloc byte[WindowSize];
        window.Fill((byte)' ');
        var windowPos = WindowSize - 16;
        var outPos = 0;
        var inPos = HeaderLength;
        while (outPos < output.Length)
        {
            if (inPos >= data.Length)
            {
                return false;
            }

            int flags = data[inPos++];
            for (var bit = 0; bit < 8 && outPos < output.Length; bit++)
            {
                if ((flags & (1 << bit)) != 0)
                {
                    if (inPos >= data.Length)
                    {
                        return false;
                    }

                    output[outPos++] = window[windowPos] = data[inPos++];
                    windowPos = (windowPos + 1) & (WindowSize - 1);
                    continue;
                }

                if (inPos + 1 >= data.Length)
                {
                    return false;
                }

                int low = data[inPos++], high = data[inPos++];
                var matchPos = low | ((high & 0xF0) << 4);
                var matchLength = (high & 0x0F) + 3;
                // Byte by byte, so a match that overlaps the bytes it is writing repeats them.
                for (var k = 0; k < matchLength && outPos < output.Length; k++)
                {
                    output[outPos++] = window[windowPos] = window[(matchPos + k) & (WindowSize - 1)];
                    windowPos = (windowPos + 1) & (WindowSize - 1);
                }
            }
        }

        decompressed = output;
        return true;
    }
}
