using System.Text;

namespace WpdConverter.Core.Conversion;

/// <summary>Recognises and previews Samna Word documents, Ami Pro's DOS-era forerunner.</summary>
public static class SamnaWordConverter
{
    // Text before this many printable bytes in a row still counts as header: the header's numbers
    // can form short printable runs, but not long ones.
    private const int MinTextRun = 4;

    private static ReadOnlySpan<byte> Magic => [0x1A, 0x53, 0x00, 0x00, 0x03, 0x00];

    static SamnaWordConverter()
    {
        // Code page 1252 is served only once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>True when the file begins with the Samna Word signature; false if it cannot be read.</summary>
    public static bool SniffIsSamnaWord(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[Magic.Length];
            return stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
                   && head.SequenceEqual(Magic);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The readable text after the header: Windows-1252 text with control bytes dropped and line
    /// ends kept as paragraph breaks, cut to <paramref name="maxCharacters"/>. Never throws.
    /// </summary>
    public static bool TryGetPreviewText(string inputPath, int maxCharacters, out string text, out string? error)
    {
        text = "";
        error = null;
        try
        {
            var bytes = File.ReadAllBytes(inputPath);
            if (!bytes.AsSpan().StartsWith(Magic))
            {
                error = $"{Path.GetFileName(inputPath)}: not a Samna Word document (signature 1A 53 00 00 03 00 missing).";
                return false;
            }

            var sb = new StringBuilder();
            var start = FindTextStart(bytes);
            var encoding = Encoding.GetEncoding(1252);
            for (var i = start; i < bytes.Length && sb.Length < maxCharacters; i++)
            {
                var b = bytes[i];
                if (b == '\r' || (b == '\n' && (i == 0 || bytes[i - 1] != '\r')))
                {
                    sb.Append(Environment.NewLine);
                }
                else if (b == '\t' || IsPrintable(b))
                {
                    sb.Append(encoding.GetString(bytes, i, 1));
                }
            }

            text = sb.ToString(0, Math.Min(sb.Length, Math.Max(0, maxCharacters)));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static int FindTextStart(byte[] bytes)
    {
        var run = 0;
        for (var i = Magic.Length; i < bytes.Length; i++)
        {
            run = IsPrintable(bytes[i]) ? run + 1 : 0;
            if (run == MinTextRun)
            {
                return i - MinTextRun + 1;
            }
        }

        return bytes.Length;
    }

    // Code page 1252 leaves 0x81, 0x8D, 0x8F, 0x90 and 0x9D undefined; they are control bytes here.
    private static bool IsPrintable(byte b) =>
        b >= 0x20 && b != 0x7F && b is not (0x81 or 0x8D or 0x8F or 0x90 or 0x9D);
}
