namespace WpdConverter.Core.Conversion;

/// <summary>
/// Recognises the binary CGM metafiles that Lotus Freelance writes as .cgm charts.
/// </summary>
internal static class LotusFreelanceMetafileSniffer
{
    public static bool IsLotusFreelanceMetafile(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".cgm", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[2];
            if (stream.Read(header) < 2)
            {
                return false;
            }

            // A binary CGM command word is big-endian: class in bits 15-12, element id in bits
            // 11-5. A metafile opens with BEGIN METAFILE, class 0 id 1.
            int word = (header[0] << 8) | header[1];
            return word >> 12 == 0 && ((word >> 5) & 0x7F) == 1;
        }
        catch
        {
            return false;
        }
    }
}
