/*
 * Reads a WordStar 2000 file by splitting its bytes at DEL separators and sorting each segment in
 * a fixed order. The order is: soft break, style toggle, tab ruler, header or footer line, graphic
 * reference or embedded image, page-setup record, skipped control or binary data, and finally
 * prose. Prose bytes collect in a buffer that FlushRun turns into styled runs whenever a toggle
 * changes style. FlushParagraph then groups those runs into paragraphs that carry the current tab
 * stops. Page records update a PageMetrics instance that becomes the page setup once, at the end,
 * and header and footer lines are gathered separately.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Converts WordStar 2000 documents.
///
/// Observed format: segments separated by DEL (0x7F) bytes. Single-byte
/// toggles mark text style; a doubled LF ends a paragraph; CR is ignored.
/// Control, ruler, running-line, page-setup and binary segments are read
/// for layout or skipped.
/// </summary>
public static class WordStar2000Parser
{
    /// <summary>
    /// Every DEL byte ends a segment, and Split leaves it out of segment contents, so no segment
    /// handled below contains 0x7F.
    /// </summary>
    private const byte SegmentSeparator = 0x7F;

    // The main text stream is segmented by toggle codes: 02/04/06 bold,
    // 05/13 underline, 19 italic, 18 strikeout, 14/16 super-/subscript.
    // 03 is a soft break and is read as a space rather than a text style.
    private const byte SoftBreak = 0x03;

    /// <summary>
    /// Needs at least eight bytes: DEL, a space, then the ASCII tag. Shorter input is rejected even
    /// when its bytes match so far.
    /// </summary>
    public static bool LooksLike(ReadOnlySpan<byte> bytes)
        // First byte is DEL, followed immediately by the WordStar 2000 tag.
        => bytes.Length >= 8 && bytes[0] == SegmentSeparator && bytes[1] == (byte)' ' &&
           bytes[2] == (byte)'W' && bytes[3] == (byte)'S' && bytes[4] == (byte)'2' &&
           bytes[5] == (byte)'0' && bytes[6] == (byte)'0' && bytes[7] == (byte)'0';

    public static bool LooksLike(string path)
    {
        // A blank or missing path reports false without opening anything.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        try
        {
            using var stream = File.OpenRead(path);
            // Only the first 16 bytes are read. Read may return fewer, so the span is cut to the
            // count actually read, and a very short file then fails the length check.
            var probe = new byte[16];
            int count = stream.Read(probe, 0, probe.Length);
            return LooksLike(probe.AsSpan(0, count));
        }
        catch (IOException)
        {
            // A read failure is reported as no match rather than thrown.
            return false;
        }
    }

    public static WordStarDocument Parse(
        byte[] bytes,
        string? documentPath = null)
    {
        // Null input throws. An empty array becomes one empty segment, which every check passes
        // over, so the result is a document with no paragraphs.
        ArgumentNullException.ThrowIfNull(bytes);

        var paragraphs = new List<WordStarParagraph>();
        var runs = new List<WordStarRun>();
        // text holds characters not yet committed to a run. runs holds the current paragraph's
        // runs and is replaced after each paragraph.
        var text = new StringBuilder();
        var page = new PageMetrics();
        var tabs = new List<WordStarTabStop>();
        var headerLines = new List<string>();
        var footerLines = new List<string>();
        // The current style, flipped by toggle segments and copied into each run when it is
        // flushed. It is not reset at paragraph breaks.
        bool bold = false, underline = false, italic = false, strikeout = false;
        bool superscript = false, subscript = false;
        double? fontSize = null;
        // wrapAcross records that a segment ended with a single LF, so the paragraph decision
        // waits for the next visible byte. heldIndent keeps the tabs and spaces seen in the
        // meantime.
        bool wrapAcross = false;
        var heldIndent = new StringBuilder();

        foreach (var segment in Split(bytes))
        {
            // A lone 03 byte adds at most one space and neither changes style nor splits the run.
            if (segment.Length == 1 && segment[0] == SoftBreak)
            {
                AddSpace();
                continue;
            }
            if (segment.Length == 1 && IsToggle(segment[0]))
            {
                // Text before a toggle is flushed with the old style so the toggle only affects
                // what follows. For example, segments 'abc', 02, 'def' give a plain run 'abc' and
                // a bold run 'def'.
                FlushRun();
                ApplyToggle(
                    segment[0],
                    ref bold,
                    ref underline,
                    ref italic,
                    ref strikeout,
                    ref superscript,
                    ref subscript);
                continue;
            }
            if (TryReadTabRuler(segment, tabs))
                continue;
            // Running lines must be tried before TryReadPageSetup, which claims every control
            // record. A '.' or '/' record with matching ends and few lowercase letters would
            // otherwise be swallowed as page setup.
            if (TryReadRunningLine(
                    segment,
                    out var isHeader,
                    out var runningText))
            {
                // Each running-line record is split into lines that are trimmed and appended, and
                // blank lines are dropped. Several records therefore accumulate rather than
                // replace one another.
                var target = isHeader ? headerLines : footerLines;
                foreach (var line in runningText.Split('\n'))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length > 0) target.Add(trimmed);
                }
                continue;
            }
            if (TryCreateGraphicRun(segment, documentPath, out var graphicRun))
            {
                // Pending text is committed first so the image run follows it in reading order.
                // The image run carries no style flags.
                FlushRun();
                runs.Add(graphicRun);
                continue;
            }
            if (TryReadPageSetup(segment, page))
                continue;
            // Anything reaching here that is empty, a control record or mostly non-text bytes is
            // discarded.
            if (segment.Length == 0 || IsControlRecord(segment) || IsBinary(segment))
                continue;
            // A non-bold segment with no lowercase letter, or shorter than three bytes, is dropped
            // unless it is only whitespace. For example, 'XYZ' or 'ab' is skipped, but the same
            // bytes under bold are kept, as are lone tabs or spaces.
            if (!bold && !IsWhitespace(segment) &&
                (!HasLowercase(segment) || segment.Length < 3))
            {
                continue;
            }

            for (int i = 0; i < segment.Length; i++)
            {
                byte b = segment[i];
                // CR bytes are dropped outright; line structure comes from LF alone.
                if (b == 13) continue;
                if (b == 10)
                {
                    // WordStar uses a second soft/return control to mark a
                    // blank paragraph. A single LF after prose is usually an
                    // internal wrap and must not split continuation sentences.
                    if (i + 1 < segment.Length && segment[i + 1] == 10)
                    {
                        // The second LF is consumed so that the pair produces exactly one
                        // paragraph break.
                        i++;
                        FlushParagraph();
                        continue;
                    }
                    // Skips past indentation after the single LF to find the first byte of the
                    // next line within this segment.
                    int next = i + 1;
                    while (next < segment.Length &&
                           (segment[next] == 9 || segment[next] == 32))
                        next++;
                    if (next < segment.Length)
                    {
                        byte following = segment[next];
                        bool sentenceContinuesAfterFormatting =
                            following >= (byte)'a' && following <= (byte)'z';
                        // A lowercase start continues the sentence only if the last visible
                        // character is not . ! ? or :. In that case the LF becomes one space and
                        // the indentation is skipped, so 'the quick' LF '  brown' becomes 'the
                        // quick brown'.
                        if (sentenceContinuesAfterFormatting && !EndsSentence(runs, text))
                        {
                            AddSpace();
                            i = next - 1;
                            continue;
                        }
                    }
                    // Otherwise, when more text follows in this segment, the LF ends the
                    // paragraph. The tabs or spaces after it are then appended as the new
                    // paragraph's leading indentation.
                    if (next < segment.Length) FlushParagraph();
                    else
                    {
                        // When only whitespace follows the LF in this segment, the decision waits
                        // for the next segment's first visible byte. The trailing whitespace is
                        // held rather than appended.
                        wrapAcross = true;
                        while (i + 1 < segment.Length &&
                               (segment[i + 1] == 9 || segment[i + 1] == 32))
                        {
                            i++;
                            heldIndent.Append((char)segment[i]);
                        }
                    }
                    continue;
                }
                // Tab is the only control byte kept. Other bytes below space, and all bytes from
                // 127 up, are discarded, so no high-bit characters reach the text.
                if (b != 9 && (b < 32 || b >= 127))
                    continue;

                // Deferred line end: tabs and spaces keep collecting, and the first other byte
                // chooses between joining with a space and starting a new paragraph, by the same
                // test as the in-segment rule.
                if (wrapAcross)
                {
                    if (b == 9 || b == 32)
                    {
                        heldIndent.Append((char)b);
                        continue;
                    }
                    wrapAcross = false;
                    if (b >= (byte)'a' && b <= (byte)'z' &&
                        !EndsSentence(runs, text))
                    {
                        // Continuation: the held indentation is thrown away and the two lines join
                        // with one space.
                        heldIndent.Clear();
                        AddSpace();
                    }
                    else
                    {
                        // New paragraph: the indentation held since the LF is put back at its
                        // start. For example, 'Done.' LF closing one segment, then '  Next', gives
                        // a paragraph that begins with two spaces.
                        var indent = heldIndent.ToString();
                        heldIndent.Clear();
                        FlushParagraph();
                        text.Append(indent);
                    }
                }
                text.Append((char)b);
            }
        }

        // Commits whatever text and runs remain, so a final paragraph needs no closing LF.
        FlushParagraph();
        // HeaderText and FooterText are null when no running lines were found; otherwise they are
        // the lines joined by LF.
        return new WordStarDocument
        {
            Era = WordStarEra.WordStar2000,
            HeaderNote = "WordStar 2000",
            Page = page.ToSetup(),
            Paragraphs = paragraphs,
            HeaderLines = headerLines,
            FooterLines = footerLines,
            HeaderText = headerLines.Count == 0 ? null : string.Join("\n", headerLines),
            FooterText = footerLines.Count == 0 ? null : string.Join("\n", footerLines)
        };

        // Stamps the current style onto the buffered text. An empty buffer adds nothing, so
        // back-to-back toggles create no empty runs.
        void FlushRun()
        {
            if (text.Length == 0) return;
            runs.Add(new WordStarRun
            {
                Text = text.ToString(),
                Bold = bold,
                Underline = underline,
                Italic = italic,
                Strikeout = strikeout,
                Superscript = superscript,
                Subscript = subscript,
                FontSizePt = fontSize
            });
            text.Clear();
        }

        // Commits pending text and clears any deferred line-end state. With no runs nothing is
        // added, so repeated breaks never create empty paragraphs. Tab stops are copied as they
        // stand at flush time, so a ruler read mid-paragraph applies to the whole paragraph.
        void FlushParagraph()
        {
            FlushRun();
            wrapAcross = false;
            heldIndent.Clear();
            if (runs.Count == 0) return;
            // Heading promotion runs before the runs are copied, so its 14pt size is what gets
            // stored.
            PromoteHeading(runs);
            paragraphs.Add(new WordStarParagraph
            {
                Runs = runs.ToArray(),
                WordWrap = true,
                TabStops = tabs.ToArray()
            });
            runs = new List<WordStarRun>();
        }

        void AddSpace()
        {
            // A soft break becomes a single space at the end of the held
            // text or, when nothing is held, at the end of the last run.
            if (text.Length > 0)
            {
                if (!char.IsWhiteSpace(text[^1])) text.Append(' ');
            }
            else if (runs.Count > 0)
            {
                // With nothing buffered, the space goes on the last committed run, rebuilt with
                // the same style so style boundaries stay put. No space is added after whitespace
                // or when the paragraph has no runs yet.
                var last = runs[^1].Text;
                if (last.Length > 0 && !char.IsWhiteSpace(last[^1]))
                    runs[^1] = new WordStarRun
                    {
                        Text = last + " ",
                        Bold = runs[^1].Bold,
                        Underline = runs[^1].Underline,
                        Italic = runs[^1].Italic,
                        Strikeout = runs[^1].Strikeout,
                        Superscript = runs[^1].Superscript,
                        Subscript = runs[^1].Subscript,
                        FontSizePt = runs[^1].FontSizePt
                    };
            }
        }
    }

    /// <summary>
    /// Only these bytes count as toggles. 03 is caught earlier as a soft break, so it never reaches
    /// ApplyToggle.
    /// </summary>
    private static bool IsToggle(byte code) =>
        code is 0x02 or 0x04 or 0x05 or 0x06 or 0x13 or 0x14 or 0x16 or 0x18 or 0x19;

    private static void ApplyToggle(
        byte code,
        ref bool bold,
        ref bool underline,
        ref bool italic,
        ref bool strikeout,
        ref bool superscript,
        ref bool subscript)
    {
        // Each code flips its flag, so a pair of codes turns a style on and then off. Different
        // bold codes also pair up: 02 followed by 06 leaves bold off.
        switch (code)
        {
            case 0x02:
            case 0x04:
            case 0x06:
                bold = !bold;
                break;
            case 0x05:
            case 0x13:
                underline = !underline;
                break;
            case 0x19:
                italic = !italic;
                break;
            case 0x18:
                strikeout = !strikeout;
                break;
            case 0x14:
                superscript = !superscript;
                break;
            case 0x16:
                subscript = !subscript;
                break;
            case SoftBreak:
            case 0x15:
            case 0x17:
                break;
        }
    }

    /// <summary>
    /// Collects page-setup values from control records. The initialisers are what a document gets
    /// when it sets nothing, such as 66 lines per page and a right margin at column 65.
    /// </summary>
    private sealed class PageMetrics
    {
        public int PageLengthLines = 66;
        public int? LeftMarginCharacters;
        public int? RightMarginCharacters;
        public double? LeftMarginInches;
        public double? RightMarginInches;
        public int LeftMarginColumn = 1;
        public int RightMarginColumn = 65;
        public int TopMarginLines = 3;
        public int BottomMarginLines = 8;
        public int HeaderMarginLines = 2;
        public int CharacterWidth120ths = 12; // 10 characters per inch.
        public double PageWidthInches = 8.5;

        /// <summary>
        /// Converts character width in 120ths of an inch to pitch: 12 gives 10 CPI and 10 gives 12
        /// CPI. A non-positive width falls back to 10.
        /// </summary>
        public double CharactersPerInch() =>
            CharacterWidth120ths <= 0 ? 10d : 120d / CharacterWidth120ths;

        /// <summary>
        /// Converts margins given in characters to inches and columns, overwriting the column
        /// fields, so it is meant to run once after all records are read.
        /// </summary>
        public WordStarPageSetup ToSetup()
        {
            double cpi = CharactersPerInch();
            if (LeftMarginCharacters is { } left)
            {
                // Left margin: 10 characters at 10 CPI gives column 10 and 1.0 inch. A value of
                // zero is raised to column 1.
                LeftMarginColumn = Math.Max(1, left);
                LeftMarginInches = left / cpi;
            }
            if (RightMarginCharacters is { } right)
            {
                // Right margin: 75 at 10 CPI on an 8.5 inch page gives 8.5 - 7.5 = 1.0 inch and
                // column round(85) - 75 = 10. A value beyond the page width clamps to 0 inches and
                // column 1.
                RightMarginInches = Math.Max(0, PageWidthInches - right / cpi);
                RightMarginColumn = Math.Max(
                    1,
                    (int)Math.Round(PageWidthInches * cpi) - right);
            }
            return new WordStarPageSetup
            {
                PageLengthLines = PageLengthLines,
                LeftMarginColumn = LeftMarginColumn,
                RightMarginColumn = RightMarginColumn,
                LeftMarginInches = LeftMarginInches,
                RightMarginInches = RightMarginInches,
                TopMarginLines = TopMarginLines,
                BottomMarginLines = BottomMarginLines,
                HeaderMarginLines = HeaderMarginLines,
                CharacterWidth120ths = CharacterWidth120ths,
                PageWidthInches = PageWidthInches
            };
        }
    }

    private static bool TryReadPageSetup(
        byte[] segment,
        PageMetrics page)
    {
        // Every control record is consumed here, including unknown codes and records with no
        // numbers, so none falls through to the prose path.
        if (!IsControlRecord(segment))
            return false;

        // These are WordStar 2000 measurements.
        char code = (char)segment[0];
        // The body leaves out the first and last bytes, which are the matching delimiter.
        // IsControlRecord guarantees at least two bytes, so the length passed is never negative.
        if (!TryReadInts(
                Encoding.ASCII.GetString(segment, 1, segment.Length - 2),
                out var values) ||
            values.Count == 0)
        {
            return true;
        }

        switch (code)
        {
            case 'a':
                page.PageLengthLines = values[0];
                break;
            case '\\':
                page.LeftMarginCharacters = values[0];
                break;
            case ']':
                page.RightMarginCharacters = values[0];
                break;
            case '^':
                page.TopMarginLines = values[0];
                break;
            case '_':
                page.BottomMarginLines = values[0];
                break;
            case 'b':
                // The operand is characters per inch: 10 CPI = 12/120 inch.
                int pitch = values[0];
                // Pitch 12 gives round(10) = 10 120ths and pitch 15 gives 8. Values outside 5 to
                // 20 leave the width unchanged.
                if (pitch is >= 5 and <= 20)
                    page.CharacterWidth120ths = Math.Max(1, (int)Math.Round(120d / values[0]));
                break;
            case '{':
                // The last number is taken as the header margin, so a body holding 1 and 3 sets 3
                // lines. Values outside 0 to 20 are ignored.
                int headerMargin = values[^1];
                if (headerMargin is >= 0 and <= 20)
                    page.HeaderMarginLines = headerMargin;
                break;
            case '`':
                // Footer placement is read and ignored.
                break;
        }
        return true;
    }

    private static bool TryReadTabRuler(
        byte[] segment,
        List<WordStarTabStop> tabs)
    {
        // A ruler starts with '[' and is at least six bytes long.
        if (segment.Length < 6 || segment[0] != (byte)'[')
            return false;

        int openerIndex = -1;
        // The 01 'A' opener must begin at index 1 to 7. limit keeps i + 1 inside the segment.
        int limit = Math.Min(segment.Length - 1, 8);
        for (int i = 1; i < limit; i++)
        {
            if (segment[i] == 0x01 && segment[i + 1] == (byte)'A')
            {
                openerIndex = i;
                break;
            }
        }
        if (openerIndex < 0)
            return false;

        var positions = new List<int>();
        // After the opener, each 01 byte followed by a value below 128 is a tab position, and 'A'
        // values are skipped. The first value not greater than the previous one ends the list, so
        // positions are strictly ascending, and i++ skips the value byte just read.
        for (int i = openerIndex + 2; i + 1 < segment.Length; i++)
        {
            if (segment[i] != 0x01 || segment[i + 1] >= 128)
                continue;
            byte value = segment[i + 1];
            if (value == (byte)'A')
                continue;
            if (positions.Count > 0 && value <= positions[^1])
                break;
            positions.Add(value);
            i++;
        }

        // An empty ruler leaves the current tabs unchanged.
        if (positions.Count == 0)
            return true;

        // A non-empty ruler replaces all earlier tabs, which stay in force for later paragraphs
        // until the next ruler.
        tabs.Clear();
        // For example, positions 6 and 11 become 720 and 1440 twips, while position 0 or 1 maps to
        // 0.
        foreach (int position in positions)
        {
            // WordStar's ruler units are one-based characters; one column
            // is 144 twips (10 characters per inch).
            tabs.Add(new WordStarTabStop
            {
                PositionTwips = Math.Max(0, position - 1) * 144,
                Kind = WordStarTabKind.Left
            });
        }
        return true;
    }

    /// <summary>
    /// Collects each run of decimal digits in order and ignores all other characters, so '12,3x45'
    /// gives 12, 3 and 45. current is -1 while no digits are pending, and false is returned when
    /// none occur.
    /// </summary>
    private static bool TryReadInts(string body, out List<int> numbers)
    {
        numbers = new List<int>();
        int current = -1;
        foreach (char ch in body)
        {
            if (ch is >= '0' and <= '9')
            {
                current = current < 0 ? ch - '0' : current * 10 + ch - '0';
                continue;
            }
            if (current < 0)
                continue;
            numbers.Add(current);
            current = -1;
        }

        // A number at the very end has no separator after it, so it is added here.
        if (current >= 0)
            numbers.Add(current);
        return numbers.Count > 0;
    }

    private static List<byte[]> Split(byte[] bytes)
    {
        // Segments are separated by 0x7F bytes; adjacent separators yield
        // empty segments.
        var list = new List<byte[]>();
        int start = 0;
        // Running to bytes.Length inclusive closes the final segment, so n separators always yield
        // n + 1 segments. A leading DEL, as in the signature, gives an empty first segment.
        for (int i = 0; i <= bytes.Length; i++)
        {
            if (i == bytes.Length || bytes[i] == SegmentSeparator)
            {
                int length = i - start;
                var segment = new byte[length];
                if (length > 0)
                    Buffer.BlockCopy(bytes, start, segment, 0, length);
                list.Add(segment);
                start = i + 1;
            }
        }
        return list;
    }

    /// <summary>
    /// A paragraph qualifies only if every run with visible text is bold; the first non-bold one
    /// ends the check.
    /// </summary>
    private static void PromoteHeading(List<WordStarRun> runs)
    {
        bool sawText = false;
        foreach (var run in runs)
        {
            if (string.IsNullOrWhiteSpace(run.Text)) continue;
            sawText = true;
            if (!run.Bold) return;
        }
        if (!sawText) return;
        // The trimmed combined text must be 1 to 80 characters, so a bold 'Chapter One' qualifies
        // but a bold line of 81 characters does not.
        var text = string.Concat(runs.Select(r => r.Text)).Trim();
        if (text.Length > 80 || text.Length == 0) return;

        // A short, entirely bold paragraph is treated as a heading and
        // its visible runs are set to 14pt.
        for (int i = 0; i < runs.Count; i++)
        {
            // Whitespace-only runs keep their size; every other run is rebuilt with all its flags
            // copied.
            if (string.IsNullOrWhiteSpace(runs[i].Text)) continue;
            runs[i] = new WordStarRun
            {
                Text = runs[i].Text,
                Bold = runs[i].Bold,
                Underline = runs[i].Underline,
                Italic = runs[i].Italic,
                Strikeout = runs[i].Strikeout,
                Superscript = runs[i].Superscript,
                Subscript = runs[i].Subscript,
                FontSizePt = 14
            };
        }
    }

    /// <summary>
    /// Returns the last non-whitespace character, or null for an empty or all-whitespace buffer.
    /// The string overload below does the same.
    /// </summary>
    private static char? LastVisible(StringBuilder text)
    {
        for (int i = text.Length - 1; i >= 0; i--)
            if (!char.IsWhiteSpace(text[i])) return text[i];
        return null;
    }

    private static char? LastVisible(string text)
    {
        for (int i = text.Length - 1; i >= 0; i--)
            if (!char.IsWhiteSpace(text[i])) return text[i];
        return null;
    }

    /// <summary>
    /// Recognises a header or footer record of 2 to 500 bytes whose first and last bytes are the
    /// same code.
    /// </summary>
    private static bool TryReadRunningLine(
        byte[] segment,
        out bool header,
        out string text)
    {
        header = false;
        text = "";
        if (segment.Length < 2 || segment.Length > 500 ||
            segment[0] != segment[^1])
        {
            return false;
        }

        byte code = segment[0];
        // '.' and 'H' mark headers, '/' and 'F' mark footers, and any other delimiter is not a
        // running line.
        bool isHeader = code is (byte)'.' or (byte)'H';
        bool isFooter = code is (byte)'/' or (byte)'F';
        if (!isHeader && !isFooter)
            return false;

        // F and H records count only when their interior holds a letter.
        bool formattedInterior = code is (byte)'F' or (byte)'H';
        if (formattedInterior && !InteriorHasLetter(segment))
            return false;

        var values = new List<string>();
        var current = new StringBuilder();
        // Only the interior is read. CR and non-printable bytes are dropped, each line is trimmed,
        // and blank lines are discarded.
        for (int i = 1; i < segment.Length - 1; i++)
        {
            byte value = segment[i];
            if (value is 10 or 255)
            {
                // 0A and FF separate the lines of a running line.
                AddRunningField(values, current);
                continue;
            }
            if (value != 13 && value >= 32 && value < 127)
                current.Append((char)value);
        }
        AddRunningField(values, current);
        // A record with no visible text returns false, so the later checks in Parse still see the
        // segment.
        if (values.Count == 0)
            return false;

        header = isHeader;
        text = string.Join("\n", values);
        return true;
    }

    /// <summary>
    /// Always empties the buffer, even when the trimmed value is blank and not kept.
    /// </summary>
    private static void AddRunningField(
        List<string> fields,
        StringBuilder current)
    {
        string value = current.ToString().Trim();
        current.Clear();
        if (value.Length > 0)
            fields.Add(value);
    }

    /// <summary>
    /// Looks only at the interior, so the 'F' or 'H' delimiters themselves do not count as letters.
    /// </summary>
    private static bool InteriorHasLetter(byte[] segment)
    {
        for (int i = 1; i < segment.Length - 1; i++)
        {
            byte value = segment[i];
            if ((value >= (byte)'a' && value <= (byte)'z') ||
                (value >= (byte)'A' && value <= (byte)'Z'))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Extensions compared case-insensitively to decide whether a string names a graphic file.
    /// </summary>
    private static readonly string[] GraphicExtensions =
    [
        ".pix", ".pcx", ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp",
        ".gif", ".img", ".wmf", ".eps"
    ];

    /// <summary>
    /// A file-name reference is tried before embedded image data, so a segment holding a matching
    /// name never reaches the image decoders.
    /// </summary>
    private static bool TryCreateGraphicRun(
        byte[] segment,
        string? documentPath,
        out WordStarRun run)
    {
        if (TryReadGraphicName(segment, out var name))
        {
            if (WordStarGraphicResolver.TryLoad(
                    documentPath,
                    name,
                    out var png,
                    out int width,
                    out int height,
                    out string? resolved))
            {
                // A loaded image keeps the resolver's name, or the file-name part of the reference
                // when the resolver gives none.
                run = new WordStarRun
                {
                    ImagePng = png,
                    ImageWidthPx = width,
                    ImageHeightPx = height,
                    ImageName = resolved ?? Path.GetFileName(name)
                };
                return true;
            }
            // When the file cannot be loaded, a placeholder run still returns true. The reference
            // then shows as bracketed text marked MissingGraphic instead of being dropped.
            var bareName = Path.GetFileName(name.Replace('/', '\\'));
            if (string.IsNullOrEmpty(bareName))
                bareName = "graphic";
            run = new WordStarRun
            {
                Text = "[" + bareName + "]",
                ImageName = bareName,
                MissingGraphic = true
            };
            return true;
        }
        if (!TryReadEmbeddedImage(
                segment,
                out var embeddedPng,
                out int embeddedWidth,
                out int embeddedHeight,
                out string embeddedName))
        {
            // On failure the out run is an empty placeholder, which Parse ignores because false is
            // returned.
            run = new WordStarRun();
            return false;
        }

        run = new WordStarRun
        {
            ImagePng = embeddedPng,
            ImageWidthPx = embeddedWidth,
            ImageHeightPx = embeddedHeight,
            ImageName = embeddedName
        };
        return true;
    }

    private static bool TryReadGraphicName(
        byte[] segment,
        out string name)
    {
        name = "";
        // Only segments of 5 to 260 bytes are searched.
        if (segment.Length is < 5 or > 260)
            return false;

        var candidates = new List<string>
        {
            Encoding.Latin1.GetString(segment)
        };
        // When the segment is wrapped in the same printable byte, its interior is tried too. For
        // example, '!LOGO.PCX!' fails as a whole because its extension is '.PCX!', but its
        // interior passes.
        if (segment[0] == segment[^1] && segment[0] is >= 33 and <= 126)
            candidates.Add(Encoding.Latin1.GetString(segment, 1, segment.Length - 2));

        // Null padded image records also occur in some source files.
        foreach (string candidate in candidates)
        foreach (var part in candidate.Split('\0', 'ÿ'))
        {
            // Pieces split at NUL and 0xFF are tested in order, and the first acceptable one wins.
            var trimmed = part.Trim();
            if (!LooksLikeGraphicName(trimmed))
                continue;
            name = trimmed;
            return true;
        }
        return false;
    }

    private static bool LooksLikeGraphicName(string value)
    {
        // Accepts 5 to 240 characters with no spaces, tabs or line breaks and a listed extension,
        // so 'LOGO.PCX' passes but 'my logo.pcx' does not.
        if (value.Length is < 5 or > 240)
            return false;
        if (value.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
            return false;
        string extension = Path.GetExtension(value);
        foreach (string candidate in GraphicExtensions)
            if (extension.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static bool TryReadEmbeddedImage(
        byte[] segment,
        out byte[] png,
        out int width,
        out int height,
        out string name)
    {
        // The outputs start as an empty array, zero sizes and the name 'graphic', so every false
        // return leaves them defined.
        png = [];
        width = 0;
        height = 0;
        name = "graphic";

        // PIX is WordStar 2000's native embedded raster format and is
        // tried first; standard image signatures are tried after it.
        if (segment.Length < 24 || segment[0] == (byte)'[')
            return false;
        // PIX decoding is tried only on segments of at least 64 bytes with no lowercase letter. An
        // ArgumentException from it ends the attempt, while a plain false falls through to the
        // signature checks.
        if (segment.Length >= 64 && !HasLowercase(segment))
        {
            try
            {
                if (InsetPixDecoder.TryDecode(segment, out png, out width, out height))
                {
                    name = "graphic.pix";
                    return true;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        // Bytes without a known signature are never handed to the System.Drawing decoder.
        if (!HasRasterSignature(segment))
            return false;
        try
        {
            using var input = new MemoryStream(segment, writable: false);
            // The image is decoded with System.Drawing and re-encoded as PNG. ArgumentException
            // and OutOfMemoryException raised while decoding are both reported as false.
            using var image = Image.FromStream(
                input,
                useEmbeddedColorManagement: false,
                validateImageData: false);
            width = image.Width;
            height = image.Height;
            using var output = new MemoryStream();
            image.Save(output, ImageFormat.Png);
            png = output.ToArray();
            name = "graphic.png";
            // A zero-sized image or empty PNG output counts as failure.
            return png.Length > 0 && width > 0 && height > 0;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only leading magic bytes to pick candidates; actual decoding and its failures are
    /// left to TryReadEmbeddedImage.
    /// </summary>
    private static bool HasRasterSignature(ReadOnlySpan<byte> segment)
    {
        if (segment.Length >= 8 && segment[0] == 0x89 &&
            segment[1] == (byte)'P' && segment[2] == (byte)'N' &&
            segment[3] == (byte)'G')
        {
            return true;
        }
        if (segment.Length >= 3 && segment[0] == (byte)'B' && segment[1] == (byte)'M')
            return true;
        if (segment.Length >= 6 && segment[0] == (byte)'G' && segment[1] == (byte)'I' &&
            segment[2] == (byte)'F' && segment[3] == (byte)'8')
        {
            return true;
        }
        // JPEG.
        if (segment.Length >= 3 && segment[0] == 0xFF && segment[1] == 0xD8 &&
            segment[2] == 0xFF)
        {
            return true;
        }
        // TIFF, little- and big-endian.
        if (segment.Length >= 4 &&
            ((segment[0] == (byte)'I' && segment[1] == (byte)'I' &&
              segment[2] == 0x2A && segment[3] == 0x00) ||
             (segment[0] == (byte)'M' && segment[1] == (byte)'M' &&
              segment[2] == 0x00 && segment[3] == 0x2A)))
        {
            return true;
        }
        // PCX.
        if (segment.Length >= 3 && segment[0] == 0x0A && segment[1] <= 5 &&
            segment[2] <= 1)
        {
            return true;
        }
        // Placeable WMF.
        return segment.Length >= 4 && segment[0] == 0xD7 && segment[1] == 0xCD &&
               segment[2] == 0xC6 && segment[3] == 0x9A;
    }

    /// <summary>
    /// A control record is 2 to 80 bytes long, starts and ends with the same printable byte, and
    /// holds few lowercase letters in its interior.
    /// </summary>
    private static bool IsControlRecord(byte[] segment)
    {
        if (segment.Length is < 2 or > 80)
            return false;
        if (segment[0] != segment[^1])
            return false;
        byte code = segment[0];
        if (code is < 33 or > 126)
            return false;

        int letters = 0;
        for (int i = 1; i < segment.Length - 1; i++)
        {
            byte b = segment[i];
            if (b is >= (byte)'a' and <= (byte)'z')
                letters++;
        }
        bool letterCode =
            code is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';
        // With a letter delimiter, any lowercase letter rules the segment out, so 'a66a' is a
        // record but 'aHello worlda' is not. Other delimiters allow up to eight, so '.page 3.'
        // with four passes.
        if (letters > 0 && letterCode)
            return false;
        return letters <= 8;
    }

    /// <summary>
    /// Binary means more than half the bytes are control bytes other than tab, LF and CR, or 0xFF.
    /// For example, 6 of 10 gives 12 &gt; 10 and counts as binary, while 5 of 10 does not; an empty
    /// segment counts as binary.
    /// </summary>
    private static bool IsBinary(byte[] segment)
    {
        if (segment.Length == 0)
            return true;
        int binary = 0;
        foreach (byte b in segment)
        {
            bool ordinary = b is 9 or 10 or 13;
            if (!ordinary && (b < 32 || b == 255))
                binary++;
        }
        return binary * 2 > segment.Length;
    }

    private static bool HasLowercase(byte[] segment)
    {
        foreach (byte b in segment)
            if (b is >= (byte)'a' and <= (byte)'z')
                return true;
        return false;
    }

    /// <summary>
    /// True only for a non-empty segment made entirely of tabs, LF, CR and spaces.
    /// </summary>
    private static bool IsWhitespace(byte[] segment)
    {
        if (segment.Length == 0) return false;
        foreach (byte b in segment)
            if (b is not (9 or 10 or 13 or 32))
                return false;
        return true;
    }

    /// <summary>
    /// Whether held visible text ends a sentence, checking the held
    /// buffer first and the already-committed runs after it.
    /// </summary>
    private static bool EndsSentence(
        List<WordStarRun> runs,
        StringBuilder text)
    {
        // A colon counts as a sentence end alongside . ! and ?. With no visible text anywhere the
        // result is false, so a single LF before a lowercase letter at a paragraph's start joins
        // the lines.
        if (LastVisible(text) is { } held)
        {
            return held is '.' or '!' or '?' or ':';
        }
        for (int i = runs.Count - 1; i >= 0; i--)
        {
            if (LastVisible(runs[i].Text) is { } tail)
            {
                return tail is '.' or '!' or '?' or ':';
            }
        }
        return false;
    }
}
