using System.Buffers.Binary;

namespace WpdConverter.Core.Conversion.Sam;

/// <summary>
/// Finds pictures and OLE objects by their file signatures: in the <c>[Embedded]</c> tail, and in
/// the body of files whose payload was written without that marker.
/// </summary>
internal static class SamEmbeddedParser
{
    private static ReadOnlySpan<byte> Png => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static ReadOnlySpan<byte> Ole => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    private static ReadOnlySpan<byte> Jpeg => [0xFF, 0xD8, 0xFF];

    // A placeable metafile's key, then its handle, which is always zero.
    private static ReadOnlySpan<byte> Wmf => [0xD7, 0xCD, 0xC6, 0x9A, 0x00, 0x00];

    /// <summary>
    /// The objects from the <c>[Embedded]</c> marker on, or from the body's start when there is no
    /// marker. Each object runs to the next one found, or to the end of the file.
    /// </summary>
    public static List<SamEmbeddedObject> ParseAndExtract(byte[] bytes, int edocStart, Action<string>? warn)
    {
        var marker = bytes.AsSpan(edocStart).IndexOf("[Embedded]"u8);
        var found = new List<(int Offset, string Extension)>();
        var i = marker >= 0 ? edocStart + marker : edocStart;
        while (i < bytes.Length)
        {
            if (Match(bytes.AsSpan(i)) is not { } extension)
            {
                i++;
                continue;
            }

            found.Add((i, extension));
            // A bitmap's pixels can hold any byte pattern, so its stated size is skipped whole
            // instead of being searched for further signatures.
            var size = extension == ".bmp" ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i + 2)), int.MaxValue) : 0;
            i = size > 14 && size <= bytes.Length - i ? i + size : i + 1;
        }

        if (marker >= 0 && found.Count == 0)
        {
            warn?.Invoke("the [Embedded] section holds no object of a known kind");
        }

        var objects = new List<SamEmbeddedObject>();
        for (var k = 0; k < found.Count; k++)
        {
            var end = k + 1 < found.Count ? found[k + 1].Offset : bytes.Length;
            objects.Add(new SamEmbeddedObject(found[k].Extension, found[k].Offset, bytes[found[k].Offset..end]));
        }

        return objects;
    }

    /// <summary>The first object that lies inside the body (after <c>[edoc]</c>, before the tail).</summary>
    public static int? EarliestBodyPayloadOffset(List<SamEmbeddedObject> objects, int edocStart, int embeddedStart) =>
        objects.Where(o => o.Offset > edocStart && (embeddedStart < 0 || o.Offset < embeddedStart))
            .Select(o => (int?)o.Offset)
            .Min();

    /// <summary>Absolute offset of the first signature between the two offsets, or null.</summary>
    public static int? FindEarliestEmbedSignatureOffset(byte[] bytes, int start, int end)
    {
        for (var i = Math.Max(0, start); i < Math.Min(end, bytes.Length); i++)
        {
            if (Match(bytes.AsSpan(i)) is not null)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>True when the bytes begin with a known picture or OLE signature.</summary>
    public static bool StartsWithEmbedSignature(ReadOnlySpan<byte> data) => Match(data) is not null;

    /// <summary>
    /// The extension for a signature at the start of <paramref name="d"/>. The short signatures
    /// are checked further (GIF's screen size, BMP's reserved zeros, WMF's zero handle) so that
    /// ordinary text in the body is not taken for a picture.
    /// </summary>
    private static string? Match(ReadOnlySpan<byte> d)
    {
        if (d.StartsWith(Png))
        {
            return ".png";
        }

        if (d.StartsWith(Ole))
        {
            return ".ole";
        }

        if (d.StartsWith(Jpeg))
        {
            return ".jpg";
        }

        if (d.Length >= 10 && (d.StartsWith("GIF87a"u8) || d.StartsWith("GIF89a"u8)) && d[7] < 0x20 && d[9] < 0x20)
        {
            return ".gif";
        }

        if (d.Length >= 14 && d.StartsWith("BM"u8) && BinaryPrimitives.ReadUInt32LittleEndian(d[6..]) == 0)
        {
            return ".bmp";
        }

        if (d.StartsWith("II*\0"u8) || d.StartsWith("MM\0*"u8))
        {
            return ".tif";
        }

        return d.StartsWith(Wmf) ? ".wmf" : null;
    }
}
