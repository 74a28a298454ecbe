/*
 * Detects WordStar for Windows files and pulls readable text out of them by byte scanning rather
 * than by decoding their structure. Detection looks for the ASCII banner near the start, or
 * accepts a .wsd or .wst extension when no DOS WordStar markers are found. Parse skips the banner
 * line, gathers Windows-1252 printable runs, UTF-16LE runs and 2-byte length-prefixed strings,
 * then splits the chosen text into lines, drops repeats and lines with too few letters, and makes
 * one single-run paragraph per line. Text after the banner is added to the header note.
 */
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

internal static class WordStarWindowsParser
{
    private static readonly byte[] Banner = "# VV #"u8.ToArray();

    /// <summary>
    /// Encoding.GetEncoding(1252) on .NET Core needs the code pages provider registered first.
    /// </summary>
    static WordStarWindowsParser()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>True when the payload looks like WordStar for Windows (ASCII # VV #).</summary>
    public static bool LooksLikeWindowsHeader(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < Banner.Length)
            return false;

        // Only the first 256 bytes are searched for the banner.
        int searchLimit = Math.Min(bytes.Length, 256);
        for (int start = 0; start <= searchLimit - Banner.Length; start++)
        {
            if (bytes.Slice(start, Banner.Length).SequenceEqual(Banner))
                return true;
        }
        return false;
    }

    /// <summary>True when the payload carries classic DOS WordStar markers, not WordStar for Windows.</summary>
    public static bool LooksLikeDosWordStar(ReadOnlySpan<byte> bytes)
    {
        // A leading 0x1D block sized by its little-endian length plus 3, ending with a copy of the
        // two length bytes and 0x1D: for length 5 the block is 8 bytes, bytes 5 and 6 must equal
        // bytes 1 and 2, and byte 7 must be 0x1D.
        if (bytes.Length >= 8 && bytes[0] == 0x1D)
        {
            int hintLength = bytes[1] | (bytes[2] << 8);
            int blockLength = hintLength + 3;
            if (blockLength >= 8
                && blockLength <= bytes.Length
                && bytes[blockLength - 1] == 0x1D
                && bytes[blockLength - 3] == bytes[1]
                && bytes[blockLength - 2] == bytes[2])
                return true;
        }

        // Otherwise any 0x8D byte followed by 0x0A or 0x8A in the first 4096 bytes counts as a DOS
        // marker.
        int maxScan = Math.Min(bytes.Length, 4096);
        for (int i = 0; i < maxScan - 1; i++)
        {
            if (bytes[i] == 0x8D && bytes[i + 1] is 0x0A or 0x8A)
                return true;
        }
        return false;
    }

    /// <summary>WfW header, or extension-only .wsd/.wst without DOS markers.</summary>
    public static bool ShouldParseAsWindows(ReadOnlySpan<byte> bytes, string? fileName)
    {
        if (LooksLikeWindowsHeader(bytes))
            return true;

        string ext = fileName is null ? "" : Path.GetExtension(fileName);
        if (!ext.Equals(".wsd", StringComparison.OrdinalIgnoreCase)
            && !ext.Equals(".wst", StringComparison.OrdinalIgnoreCase))
            return false;

        return !LooksLikeDosWordStar(bytes);
    }

    public static WordStarDocument Parse(byte[] bytes, string? fileName = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        var paragraphs = ExtractParagraphs(bytes);
        // When nothing is extracted, a single paragraph shows the file name or a generic label, so
        // the document always has content.
        if (paragraphs.Count == 0)
        {
            paragraphs.Add(new WordStarParagraph
            {
                Runs =
                [
                    new WordStarRun
                    {
                        Text = string.IsNullOrEmpty(fileName)
                            ? "[WordStar for Windows document]"
                            : $"[{Path.GetFileName(fileName)}]",
                    },
                ],
            });
        }

        string? version = ReadVersion(bytes);
        return new WordStarDocument
        {
            Era = WordStarEra.Windows,
            HeaderNote = string.IsNullOrEmpty(version)
                ? "WordStar for Windows"
                : $"WordStar for Windows {version}",
            Paragraphs = paragraphs,
        };
    }

    private static string ReadVersion(byte[] bytes)
    {
        // Only the first 32 bytes are searched; the text after the banner, trimmed and cut at the
        // first line break, is returned, so "# VV # abc\r\n" gives "abc".
        string asciiPrefix = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 32));
        int marker = asciiPrefix.IndexOf("# VV #", StringComparison.Ordinal);
        if (marker < 0)
            return "";
        string tail = asciiPrefix[(marker + 6)..].Trim();
        int end = tail.IndexOfAny(['\r', '\n']);
        return end >= 0 ? tail[..end].Trim() : tail;
    }

    private static List<WordStarParagraph> ExtractParagraphs(byte[] bytes)
    {
        Encoding latin = Encoding.GetEncoding(1252);
        var chunks = new List<string>();

        SkipBannerLine(bytes, out int start);
        CollectCp1252Runs(bytes, start, latin, chunks);
        CollectUtf16Runs(bytes, start, chunks);
        CollectLengthPrefixed(bytes, start, latin, chunks);

        // Chunks from all three scans are normalized, kept at 4 or more characters, deduplicated
        // and sorted longest first; PreferReadingOrder uses this list only when the Windows-1252
        // rescan finds nothing.
        var prose = chunks
            .Select(NormalizeText)
            .Where(s => s.Length >= 4)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length)
            .ToList();

        var paragraphs = new List<WordStarParagraph>();
        // Repeats are removed across all chunks, so a line found twice appears once, at its first
        // position.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string chunk in PreferReadingOrder(bytes, start, latin, prose))
        {
            foreach (string line in chunk.Replace("\r\n", "\n", StringComparison.Ordinal)
                         .Replace('\r', '\n')
                         .Split('\n'))
            {
                string clean = NormalizeText(line);
                if (clean.Length == 0 || !seen.Add(clean))
                    continue;
                if (LooksLikeNoise(clean))
                    continue;
                paragraphs.Add(new WordStarParagraph
                {
                    Runs = [new WordStarRun { Text = clean }],
                });
            }
        }
        return paragraphs;
    }

    private static IEnumerable<string> PreferReadingOrder(
        byte[] bytes,
        int start,
        Encoding latin,
        List<string> fallback)
    {
        // The Windows-1252 runs are gathered again in file order and, when there are any, replace
        // the length-sorted fallback.
        var ordered = new List<string>();
        CollectCp1252Runs(bytes, start, latin, ordered);
        if (ordered.Count > 0)
            return ordered;
        return fallback;
    }

    private static void SkipBannerLine(byte[] bytes, out int start)
    {
        start = 0;
        if (!LooksLikeWindowsHeader(bytes))
            return;
        // Scanning starts after the first LF within 128 bytes of a file with a banner; with no
        // banner or no LF there, start stays 0.
        for (int i = 0; i < Math.Min(bytes.Length, 128); i++)
        {
            if (bytes[i] == 0x0A)
            {
                start = i + 1;
                return;
            }
        }
    }

    private static void CollectCp1252Runs(byte[] bytes, int start, Encoding latin, List<string> chunks)
    {
        int i = start;
        while (i < bytes.Length)
        {
            if (!IsLatinPrintable(bytes[i]) && bytes[i] is not 0x0D and not 0x0A and not 0x09)
            {
                i++;
                continue;
            }

            int runStart = i;
            int letters = 0;
            while (i < bytes.Length
                   && (IsLatinPrintable(bytes[i]) || bytes[i] is 0x0D or 0x0A or 0x09))
            {
                if (IsLatinLetter(bytes[i]))
                    letters++;
                i++;
            }

            // A run is kept only if it spans at least 8 bytes and holds at least 4 ASCII letters;
            // bytes from 0xA0 count as printable but not as letters.
            if (letters >= 4 && i - runStart >= 8)
                chunks.Add(latin.GetString(bytes, runStart, i - runStart));
        }
    }

    private static void CollectUtf16Runs(byte[] bytes, int start, List<string> chunks)
    {
        int i = start;
        // A non-matching position advances one byte and a matching run two, so text at either byte
        // alignment is found.
        while (i + 1 < bytes.Length)
        {
            if (!IsUtf16Printable(bytes, i))
            {
                i++;
                continue;
            }

            int runStart = i;
            int letters = 0;
            while (i + 1 < bytes.Length && IsUtf16Printable(bytes, i))
            {
                if (char.IsLetter((char)(bytes[i] | (bytes[i + 1] << 8))))
                    letters++;
                i += 2;
            }

            int runBytes = i - runStart;
            if (letters >= 4 && runBytes >= 16)
                chunks.Add(Encoding.Unicode.GetString(bytes, runStart, runBytes));
        }
    }

    private static void CollectLengthPrefixed(byte[] bytes, int start, Encoding latin, List<string> chunks)
    {
        // Each offset is tried as a little-endian length from 8 to 4096, and the bytes after it
        // are kept when at least 90% are printable, for example 9 of 10; overlapping candidates
        // can all be added.
        for (int i = start; i + 3 < bytes.Length; i++)
        {
            int length = bytes[i] | (bytes[i + 1] << 8);
            if (length is < 8 or > 4096 || i + 2 + length > bytes.Length)
                continue;
            var span = bytes.AsSpan(i + 2, length);
            int printable = 0;
            foreach (byte b in span)
            {
                if (IsLatinPrintable(b) || b is 0x09 or 0x0A or 0x0D)
                    printable++;
            }
            if (printable < length * 0.9)
                continue;
            chunks.Add(latin.GetString(bytes, i + 2, length));
        }
    }

    private static bool IsLatinPrintable(byte b) => b is (>= 0x20 and <= 0x7E) or (>= 0xA0 and <= 0xFC);
    private static bool IsLatinLetter(byte b) => b is (>= 0x41 and <= 0x5A) or (>= 0x61 and <= 0x7A);

    private static bool IsUtf16Printable(byte[] bytes, int i)
    {
        // Only an ASCII printable character, tab, LF or CR with a zero high byte counts.
        if (i + 1 >= bytes.Length || bytes[i + 1] != 0)
            return false;
        char c = (char)bytes[i];
        return c is >= ' ' and <= '~' or '\t' or '\n' or '\r';
    }

    private static string NormalizeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Drops control characters other than tab, LF and CR, then trims the ends.
            if (ch is '\t' or '\n' or '\r' || !char.IsControl(ch))
                sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Drops banner lines and lines with fewer than 3 letters, such as bare numbers or punctuation.
    /// </summary>
    private static bool LooksLikeNoise(string line) =>
        line.StartsWith("# VV #", StringComparison.Ordinal)
        || line.Count(char.IsLetter) < 3;
}
