/*
 * Parses a SAM document into a SamDocument: it takes the raw bytes, unwraps SZDD compression,
 * checks for the [ver]/[edoc] framing, and splits the file at [edoc] into header and body. The
 * body is cut short before any embedded payload or binary run, so the table, layout and paragraph
 * parsers only see text. The embedded objects, header sections, charset-selected decoding and an
 * optional external style sheet are merged into one document, and warnings are gathered along the
 * way. The shared invocation counter is the only static state that changes.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace WpdConverter.Core.Conversion.Sam;

internal static class SamParser
{
    /// <summary>
    /// Matches a line that is nothing but a bracketed name, such as "[charset]", and captures the
    /// name without the brackets.
    /// </summary>
    private static readonly Regex SectionLineRegex = new(@"^\[([^\]]+)\]$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the first tab-indented line after each "[tag]" line, so each [tag] block
    /// contributes one style name.
    /// </summary>
    private static readonly Regex TagSectionRegex = new(@"\[tag\]\r\n\t([^\r\n]+)", RegexOptions.Compiled);

    private static readonly Encoding DefaultEncoding = Encoding.GetEncoding(1252);

    /// <summary>
    /// Maps <c>[charset]</c> header code (decimal) to <see cref="Encoding"/> using
    /// <see href="https://learn.microsoft.com/en-us/dotnet/api/system.text.encoding.getencoding">Encoding.GetEncoding(Int32)</see>.
    /// </summary>
    private static readonly Dictionary<string, Encoding> CharsetMap = new(StringComparer.Ordinal)
    {
        ["82"] = DefaultEncoding,
    };

    /// <summary>Count of parse executions since last reset.</summary>
    internal static int ParseInvocationCount;

    internal static void ResetParseInvocationCount() => Interlocked.Exchange(ref ParseInvocationCount, 0);

    internal static bool SniffIsSam(string path)
    {
        // Companion-only inputs are never treated as documents, even if their bytes would pass the
        // framing check.
        if (CompanionInputFiles.IsCompanionOnly(path))
        {
            return false;
        }

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0)
            {
                return false;
            }

            // Reads at most 10 MiB, so the [edoc] marker of a larger file is only found if it lies
            // within that prefix.
            var sniffLen = (int)Math.Min(info.Length, 10 * 1024 * 1024);
            var buffer = new byte[sniffLen];
            using var stream = File.OpenRead(path);
            var read = stream.Read(buffer, 0, sniffLen);
            return SniffIsSam(buffer.AsSpan(0, read));
        }
        catch
        {
            // Any I/O or decompression failure counts as "not SAM" rather than surfacing an
            // exception to the caller.
            return false;
        }
    }

    /// <summary>Framing check for raw (and SZDD-compressed) document data.</summary>
    internal static bool SniffIsSam(ReadOnlySpan<byte> data)
    {
        data = UnwrapIfSzdd(data);
        if (data.IsEmpty)
        {
            return false;
        }

        var start = data;
        // Leading tabs, spaces and line breaks are skipped, so "\r\n[ver]" still qualifies, but
        // any other leading byte rejects the file.
        while (start.Length > 0 && start[0] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
        {
            start = start[1..];
        }

        if (start.Length < 5 || !start.StartsWith("[ver]"u8))
        {
            return false;
        }

        // Searches the whole unwrapped data, whitespace included, for "[edoc]".
        return IndexOf(data, "[edoc]"u8) >= 0;
    }

    internal static SamDocument Parse(
        string path,
        Action<string>? warn = null)
    {
        _ = Interlocked.Increment(ref ParseInvocationCount);
        var bytes = File.ReadAllBytes(path);
        var warnings = new List<string>();
        // Each warning is both kept for document.Warnings and forwarded live to the optional
        // callback.
        void Warn(string msg)
        {
            warnings.Add(msg);
            warn?.Invoke(msg);
        }

        // Unlike the sniff overload, this overload throws when a file looks SZDD-compressed but
        // will not decompress.
        bytes = UnwrapIfSzdd(bytes, Warn);

        if (!SniffIsSam(bytes))
        {
            throw new InvalidDataException($"{path}: does not look like an Ami Pro .SAM file (expected [ver] header and [edoc] body).");
        }

        var edocIndex = IndexOf(bytes, "[edoc]"u8);
        if (edocIndex < 0)
        {
            throw new InvalidDataException($"{path}: missing [edoc] section.");
        }

        var edocStart = edocIndex + "[edoc]".Length;
        var headerBytes = bytes.AsSpan(0, edocIndex);
        // Body must not include [Embedded]: byte scans (table / layout regex) and the legacy
        // binary sweep can alter embedded payload bytes. Embedded tail still takes priority for offsets.
        var embeddedRelative = IndexOf(bytes.AsSpan(edocStart), "\r\n[Embedded]"u8);
        int embeddedStart;
        if (embeddedRelative >= 0)
        {
            embeddedStart = edocStart + embeddedRelative;
        }
        else
        {
            embeddedRelative = IndexOf(bytes.AsSpan(edocStart), "[Embedded]"u8);
            embeddedStart = embeddedRelative >= 0
                ? edocStart + embeddedRelative
                : -1;
        }

        // Parse [Embedded] early so we can use the embedded image offset to bound the textual body.
        var embeddedObjects = SamEmbeddedParser.ParseAndExtract(bytes, edocStart, Warn);
        // The body limit is then tightened to the smallest of three offsets: the earliest embedded
        // payload, the earliest embed signature and binary data after a lone ">" line. For
        // example, with edocStart 100, [Embedded] at 500, a signature at 400 and a lone-">" cut at
        // relative 250 (absolute 350), the body covers bytes 100 to 349.
        var bodyLimit = embeddedStart >= 0 ? embeddedStart : bytes.Length;
        var earliestBodyPayloadOffset = SamEmbeddedParser.EarliestBodyPayloadOffset(
                embeddedObjects,
                edocStart,
                embeddedStart);

        var embedSignatureOffset = SamEmbeddedParser.FindEarliestEmbedSignatureOffset(bytes, edocStart, bodyLimit);
        var cut = MinOffset(earliestBodyPayloadOffset, embedSignatureOffset);

        var loneGt = FindBinaryAfterLoneGreaterThan(bytes.AsSpan(edocStart, bodyLimit - edocStart));
        if (loneGt is > 0)
        {
            cut = MinOffset(cut, edocStart + loneGt.Value);
        }

        // A cut at or before edocStart, or at or past the current limit, is ignored, so the body
        // can only shrink and never becomes negative.
        if (cut is int cutOff && cutOff > edocStart && cutOff < bodyLimit)
        {
            bodyLimit = cutOff;
        }

        var bodyBytes = bytes.AsSpan(edocStart, Math.Max(0, bodyLimit - edocStart));

        // The header and body are decoded with the encoding that CharsetMap gives for [charset]
        // (Windows-1252 by default), not as UTF-8.
        var headerScan = ReadHeaderSections(Encoding.ASCII.GetString(headerBytes));
        var charsetValues = headerScan.GetValueOrDefault("charset") ?? [];
        var charsetKey = charsetValues.Count > 0 ? charsetValues[0].Trim() : "";
        var decodingEncoding = CharsetMap.GetValueOrDefault(charsetKey, DefaultEncoding);
        // An empty or missing [charset] silently uses Windows-1252; only a nonempty, unknown code
        // produces a warning.
        if (!string.IsNullOrEmpty(charsetKey) && !CharsetMap.ContainsKey(charsetKey))
        {
            // Fallback when the header code is not in the map.
            Warn($"unmapped [charset] code '{charsetKey}'; falling back to Windows-1252");
        }

        var header = decodingEncoding.GetString(headerBytes);
        var body = decodingEncoding.GetString(bodyBytes);

        var document = new SamDocument
        {
            Version = headerScan.GetValueOrDefault("ver")?.FirstOrDefault()?.Trim() ?? "",
            Charset = charsetKey,
        };

        // Styles are taken from the decoded header text in file order; duplicates are kept.
        foreach (Match styleMatch in TagSectionRegex.Matches(header))
        {
            document.Styles.Add(styleMatch.Groups[1].Value);
        }

        document.FieldNames.AddRange(
            (headerScan.GetValueOrDefault("fldnames") ?? []).Where(f => !string.IsNullOrWhiteSpace(f)));

        document.Tables.AddRange(SamTableParser.ParseTables(body, Warn));

        var layoutResult = SamLayoutParser.Parse(body, Warn);
        if (layoutResult.PageLayout is not null)
        {
            document.PageLayout = layoutResult.PageLayout;
        }

        document.HeaderParagraphs.AddRange(layoutResult.HeaderParagraphs);
        document.FooterParagraphs.AddRange(layoutResult.FooterParagraphs);
        document.DocumentFrames.AddRange(layoutResult.DocumentFrames);
        document.DrawingFrames.AddRange(layoutResult.DrawingFrames);

        document.Paragraphs.AddRange(SamParagraphPostProcessor.Normalize(ParseEdocParagraphs(body, Warn)));
        document.EmbeddedObjects.AddRange(embeddedObjects);
        SamEmbedHelpers.BindDrawingPlaceholders(document);
        if (embeddedObjects.Count > 0)
        {
            var summary = string.Join(", ", embeddedObjects.Select(o => $"{o.Extension}@{o.Offset}"));
            Warn($"found {embeddedObjects.Count} embedded object(s): {summary}");
        }

        // Trailing blanks go first so that a closing ">" or ">>" paragraph becomes the last one
        // and can be dropped; blanks exposed by that removal are trimmed again, and leading blanks
        // are trimmed last.
        while (document.Paragraphs.Count > 0 && document.Paragraphs[^1].IsBlank)
        {
            document.Paragraphs.RemoveAt(document.Paragraphs.Count - 1);
        }

        while (document.Paragraphs.Count > 0
               && document.Paragraphs[^1].Text.Trim() is ">" or ">>")
        {
            document.Paragraphs.RemoveAt(document.Paragraphs.Count - 1);
        }

        while (document.Paragraphs.Count > 0 && document.Paragraphs[^1].IsBlank)
        {
            document.Paragraphs.RemoveAt(document.Paragraphs.Count - 1);
        }

        while (document.Paragraphs.Count > 0 && document.Paragraphs[0].IsBlank)
        {
            document.Paragraphs.RemoveAt(0);
        }

        var styFileName = headerScan.GetValueOrDefault("sty")?.FirstOrDefault()?.Trim();
        var externalStyleSheet = SamStyParser.TryLoad(path, styFileName, Warn);
        if (externalStyleSheet is not null)
        {
            document.StyleSheetPath = externalStyleSheet.Path;
            // Style definitions from the sheet overwrite same-named entries; the page layout,
            // headers, footers and frames only fill in what the document itself lacks.
            foreach (KeyValuePair<string, SamStyleDefinition> entry in externalStyleSheet.Styles)
            {
                document.StyleDefinitions[entry.Key] = entry.Value;
            }

            if (externalStyleSheet.PageLayout is not null && document.PageLayout is null)
            {
                document.PageLayout = externalStyleSheet.PageLayout;
            }

            MergeHeaderFooterParagraphs(document.HeaderParagraphs, externalStyleSheet.HeaderParagraphs);
            MergeHeaderFooterParagraphs(document.FooterParagraphs, externalStyleSheet.FooterParagraphs);
            MergeDocumentFrames(document.DocumentFrames, externalStyleSheet.DocumentFrames);

            // When the document has no content, its paragraphs are replaced by the sheet's
            // fallback paragraphs, trimmed of leading and trailing blanks in the same way.
            if (!document.HasContent && externalStyleSheet.HasFallbackContent)
            {
                document.Paragraphs.Clear();
                document.Paragraphs.AddRange(externalStyleSheet.FallbackParagraphs);
                while (document.Paragraphs.Count > 0 && document.Paragraphs[^1].IsBlank)
                {
                    document.Paragraphs.RemoveAt(document.Paragraphs.Count - 1);
                }

                while (document.Paragraphs.Count > 0 && document.Paragraphs[0].IsBlank)
                {
                    document.Paragraphs.RemoveAt(0);
                }
            }
        }

        // Warnings are attached last, so they include those raised while loading the style sheet.
        document.Warnings.AddRange(warnings);
        return document;
    }

    /// <summary>
    /// Paragraphs are separated by blank lines (CRLF CRLF); the remaining CRLFs inside a paragraph
    /// are removed with no space in their place, and paragraphs the inline parser returns as null
    /// are dropped.
    /// </summary>
    internal static List<SamParagraph> ParseEdocParagraphs(string body, Action<string>? warn)
    {
        var result = new List<SamParagraph>();

        foreach (var paragraph in body.Split("\r\n\r\n"))
        {
            var parsed = SamInlineParser.ParseParagraph(
                paragraph.Replace("\r\n", ""),
                warn);

            if (parsed is not null)
            {
                result.Add(parsed);
            }
        }

        return result;
    }

    /// <summary>
    /// Fallback entries are used only when the target list is empty; they are never merged with
    /// existing entries.
    /// </summary>
    private static void MergeHeaderFooterParagraphs(List<SamParagraph> target, List<SamParagraph> fallback)
    {
        if (target.Count == 0 && fallback.Count > 0)
        {
            target.AddRange(fallback);
        }
    }

    private static void MergeDocumentFrames(List<SamDocumentFrame> target, List<SamDocumentFrame> fallback)
    {
        if (target.Count == 0 && fallback.Count > 0)
        {
            target.AddRange(fallback);
        }
    }

    /// <summary>
    /// A plain forward byte scan that returns the first match offset, or -1 for an empty needle or
    /// data shorter than the needle.
    /// </summary>
    private static int IndexOf(ReadOnlySpan<byte> data, ReadOnlySpan<byte> needle)
    {
        if (needle.Length == 0 || data.Length < needle.Length)
        {
            return -1;
        }

        for (var i = 0; i <= data.Length - needle.Length; i++)
        {
            if (data.Slice(i, needle.Length).SequenceEqual(needle))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Smaller of two offsets, or the other if one is missing. Used to trim body to real SAM structure.</summary>
    [return: NotNullIfNotNull(nameof(a))]
    [return: NotNullIfNotNull(nameof(b))]
    private static int? MinOffset(int? a, int? b) =>
        a is null ? b : b is null ? a : Math.Min(a.Value, b.Value);

    /// <summary>
    /// Returns the offset, relative to body, just after a "\r\n&gt;\r\n" line when the bytes that
    /// follow start with an embed signature or look control-heavy. A rejected match restarts the
    /// search one byte after its start, and a match that ends exactly at the end of the body ends
    /// the search with null.
    /// </summary>
    private static int? FindBinaryAfterLoneGreaterThan(ReadOnlySpan<byte> body)
    {
        ReadOnlySpan<byte> needle = "\r\n>\r\n"u8;
        var o = 0;
        while (o < body.Length)
        {
            var i = IndexOf(body[o..], needle);
            if (i < 0)
            {
                return null;
            }

            var cut = o + i + needle.Length;
            if (cut >= body.Length)
            {
                return null;
            }

            var rest = body[cut..];
            if (SamEmbeddedParser.StartsWithEmbedSignature(rest) || LooksControlish(rest))
            {
                return cut;
            }

            o = o + i + 1;
        }

        return null;
    }

    /// <summary>
    /// Judges only the first 64 bytes (or fewer if less remain). It counts bytes below tab and
    /// bytes 14 to 31, so tab, LF, VT, FF and CR are not counted. With 64 bytes, 21 or more such
    /// bytes make it true.
    /// </summary>
    private static bool LooksControlish(ReadOnlySpan<byte> rest)
    {
        var n = Math.Min(64, rest.Length);
        if (n == 0)
        {
            return false;
        }

        var bad = 0;
        for (var i = 0; i < n; i++)
        {
            var b = rest[i];
            if (b < '\t' || (b > '\r' && b < 32) || b == 0)
            {
                bad++;
            }
        }

        return bad >= n / 3;
    }

    /// <summary>
    /// Section keys compare case-insensitively; lines before the first section are dropped, and a
    /// repeated section name appends to the same list. Leading tabs are stripped from each value
    /// line.
    /// </summary>
    private static Dictionary<string, List<string>> ReadHeaderSections(string header)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? currentSection = null;

        foreach (var rawLine in header.Split("\r\n"))
        {
            var sectionMatch = SectionLineRegex.Match(rawLine);
            if (sectionMatch.Success)
            {
                currentSection = sectionMatch.Groups[1].Value;
                _ = sections.TryAdd(currentSection, []);
                continue;
            }

            if (currentSection is not null)
            {
                // Blank lines are kept as empty values, which is why callers filter or trim them.
                sections[currentSection].Add(rawLine.TrimStart('\t'));
            }
        }

        return sections;
    }

    private static byte[] UnwrapIfSzdd(byte[] data, Action<string>? warn = null)
    {
        if (!SamSzddDecompressor.IsSzddCompressed(data))
        {
            return data;
        }

        if (!SamSzddDecompressor.TryDecompress(data, out var decompressed)
            || decompressed is not { Length: > 0 } bytes)
        {
            throw new InvalidDataException(
                "File appears to be Microsoft SZDD-compressed but could not be decompressed.");
        }

        warn?.Invoke("decompressed Microsoft SZDD-compressed Ami Pro document");

        return bytes;
    }

    /// <summary>
    /// For sniffing, a failed decompression yields an empty span, which SniffIsSam then rejects
    /// instead of throwing.
    /// </summary>
    private static ReadOnlySpan<byte> UnwrapIfSzdd(ReadOnlySpan<byte> data)
    {
        if (!SamSzddDecompressor.IsSzddCompressed(data))
        {
            return data;
        }

        if (!SamSzddDecompressor.TryDecompress(data, out var decompressed)
            || decompressed is not { Length: > 0 } bytes)
        {
            return [];
        }

        return bytes;
    }
}
