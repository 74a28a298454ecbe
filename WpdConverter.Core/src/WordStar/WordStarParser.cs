/*
 * Turns a WordStar file into a WordStarDocument. Detection combines the file extension, the
 * Windows and WordStar 2000 probes and a byte-level test for headerless DOS text, and Parse hands
 * each file to the first reader whose check accepts it. DOS files go to DosReader, which walks the
 * bytes once: dot commands at line starts go to RunDotCommand, and everything else goes through
 * ReadInline into a RunBuilder that collects the current line's runs. Hard returns and form feeds
 * close a paragraph through EndLine, which stamps it with the paragraph layout, break flags and
 * tab stops in force at that moment. Page settings build up in a PageState and are copied out when
 * reading ends, together with notes, running header and footer lines, contents and index entries.
 */
using System.Globalization;
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>
/// Tells WordStar files and reads them: WordStar for Windows and WordStar 2000 go to their own
/// readers, and DOS WordStar (releases 3.x to 7.0) is read here.
/// </summary>
internal static class WordStarParser
{
    // Detection looks at this many leading bytes only, so large files sniff as fast as small ones.
    private const int SniffLength = 8192;

    // Release 5+ symmetrical sequence types this reader acts on; any other type is skipped whole.
    private const byte SeqFont = 0x01;          // typestyle word, height in 1/20 pt
    private const byte SeqFootnote = 0x02;      // note text
    private const byte SeqEndnote = 0x03;       // note text
    private const byte SeqComment = 0x04;       // comment text
    private const byte SeqGraphic = 0x05;       // picture file name, NUL-terminated
    private const byte SeqTab = 0x06;           // tab kind, position in 1/1800"
    private const byte SeqDotLeader = 0x07;     // as SeqTab, filled with dots
    private const byte SeqIndex = 0x08;         // index entry text
    private const byte SeqColor = 0x09;         // colour number
    private const byte SeqParagraphStyle = 0x0A; // style number in the release 7 style library
    private const byte SeqHeader = 0x80;        // release byte, style library pointer at +12

    /// <summary>Dot commands that mark a plain-looking file as WordStar when one starts a line.</summary>
    private static readonly HashSet<string> SniffDotCommands = new(StringComparer.Ordinal)
    {
        "PL", "MT", "MB", "HM", "FM", "PO", "CW", "LH", "LS", "OJ", "OC", "AW", "CO", "CB", "L#",
        "PN", "PA", "CP", "PE", "UL", "LM", "RM", "PM", "TB", "HE", "FO", "TC", "XE", "OP",
        "H1", "H2", "H3", "H4", "H5", "F1", "F2", "F3", "F4", "F5",
    };

    /// <summary>
    /// Assigned only in the static constructor, after the provider registration that code page 437
    /// depends on; extended characters in body text and in command lines both decode through it.
    /// </summary>
    private static readonly Encoding Cp437;

    static WordStarParser()
    {
        // Code page 437, which extended characters use, needs the code pages provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // This lookup has to follow RegisterProvider: without the provider, .NET resolves only a
        // few built-in encodings, GetEncoding(437) would throw, and the type initializer would
        // fail for every use of the parser.
        Cp437 = Encoding.GetEncoding(437);
    }

    public static bool IsWordStarExtension(string path)
    {
        // A null path is read as empty and so has no extension; lowering the extension makes .WS
        // and .ws match alike.
        string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        // Accepts .ws, .wsd and .wst, plus .ws followed by one digit from 1 to 7, so .ws4 passes
        // while .ws8 and .ws10 do not.
        return ext is ".ws" or ".wsd" or ".wst"
               || (ext.Length == 4 && ext.StartsWith(".ws", StringComparison.Ordinal) && ext[3] is >= '1' and <= '7');
    }

    public static bool SniffIsWordStar(string path)
    {
        byte[] prefix;
        try
        {
            using var stream = File.OpenRead(path);
            // The buffer is the smaller of the file and the sniff limit, so a 100-byte file gets a
            // 100-byte buffer and a 1 MB file an 8192-byte one.
            prefix = new byte[(int)Math.Min(stream.Length, SniffLength)];
            // ReadAtLeast can return fewer bytes than asked if the file shrinks while open;
            // slicing to the count read keeps the probes from seeing zero bytes that were never in
            // the file.
            prefix = prefix[..stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false)];
        }
        catch
        {
            // Any failure to open or read, such as a missing or locked file, is reported as not
            // WordStar rather than thrown.
            return false;
        }

        // The checks run in this order and the first match wins; the headerless DOS text test
        // comes last because it accepts plain-looking text.
        return WordStarWindowsParser.LooksLikeWindowsHeader(prefix)
               || WordStar2000Parser.LooksLike(prefix)
               || WordStarWindowsParser.LooksLikeDosWordStar(prefix)
               || LooksLikeDosText(prefix);
    }

    public static WordStarDocument Parse(string path)
    {
        // The whole file is read at once; the DOS reader also keeps the path for resolving
        // variables and loading graphic files.
        byte[] bytes = File.ReadAllBytes(path);
        // Order matters: the Windows check runs first and also sees the path, WordStar 2000 comes
        // next, and anything neither claims is read as DOS WordStar, so no file is rejected at
        // this point.
        if (WordStarWindowsParser.ShouldParseAsWindows(bytes, path))
            return WordStarWindowsParser.Parse(bytes, path);
        if (WordStar2000Parser.LooksLike(bytes))
            return WordStar2000Parser.Parse(bytes, path);
        return new DosReader(bytes, path).Read();
    }

    /// <summary>
    /// Release 3.x/4.x files have no header: they are told by soft spaces, print controls or dot
    /// commands in text that holds no NUL bytes (binary files almost always do).
    /// </summary>
    private static bool LooksLikeDosText(ReadOnlySpan<byte> bytes)
    {
        // A single NUL anywhere in the sniffed prefix rules the data out before any counting.
        if (bytes.Contains((byte)0))
            return false;

        // Two tallies of weak evidence; neither decides anything until it reaches two.
        int softSpaces = 0, printControls = 0;
        // A dot command counts only at the start of the data or right after a line feed, with a
        // two-letter name found in SniffDotCommands in any case and followed by a space, CR, LF,
        // digit or the end of the prefix; so ".pl 66" returns true at once while ".PLAN" does not.
        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            // In UTF-8 an A0 byte always follows another high byte, never an ASCII character;
            // justification pads with runs of soft spaces after a word.
            if (b == 0xA0 && i > 0 && bytes[i - 1] is (> 0x20 and < 0x7F) or 0xA0)
                softSpaces++;
            else if (b is 0x02 or 0x04 or 0x13 or 0x14 or 0x16 or 0x18 or 0x19)
                printControls++;
            else if (b == (byte)'.' && (i == 0 || bytes[i - 1] == 0x0A) && i + 3 <= bytes.Length
                     && SniffDotCommands.Contains(Encoding.ASCII.GetString(bytes.Slice(i + 1, 2)).ToUpperInvariant())
                     && (i + 3 == bytes.Length || bytes[i + 3] is (byte)' ' or 0x0D or 0x0A || char.IsAsciiDigit((char)bytes[i + 3])))
                return true;
        }

        // With no dot command found, two soft spaces or two of the print-control bytes that
        // ReadInline uses as style toggles are enough, so one stray byte of either kind does not
        // make a match.
        return softSpaces >= 2 || printControls >= 2;
    }

    /// <summary>
    /// Little-endian 16-bit value with no bounds check; callers make sure both bytes are there, as
    /// the length guards in ReadSequence and the start + 3 test in TryFrame do.
    /// </summary>
    private static int ReadU16(byte[] data, int offset) => data[offset] | (data[offset + 1] << 8);

    /// <summary>
    /// Collects text into runs: a run is cut only when the style changes, and a run whose style
    /// equals the one before it is merged into it.
    /// </summary>
    private sealed class RunBuilder
    {
        /// <summary>
        /// Shared placeholder given to each builder's starting style, so Style.ParagraphStyle
        /// starts non-null before any paragraph style is applied.
        /// </summary>
        private static readonly WordStarParagraphStyle NoParagraphStyle = new();
        /// <summary>
        /// Applied to each piece of text as it is flushed into a run, before merging; DosReader
        /// passes ResolveBody, which hands the text, the file path, the reading time and the
        /// current page number to WordStarVariables.ResolveText.
        /// </summary>
        private readonly Func<string, string> _resolve;
        /// <summary>
        /// Characters waiting to become a run, all in the style captured in _textStyle.
        /// </summary>
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Snapshot of Style taken when the first pending character was appended; null while
        /// nothing is pending.
        /// </summary>
        private WordStarStyle? _textStyle;
        /// <summary>
        /// Style of the last run flushed, used to merge the next flush into it; cleared whenever a
        /// run is inserted with Add or the runs are taken, so text never merges across those
        /// points.
        /// </summary>
        private WordStarStyle? _lastStyle;
        private List<WordStarRun> _runs = new();
        /// <summary>
        /// Last character appended, or null at the start of a line and right after an inserted run;
        /// a pending space is written only after a visible character.
        /// </summary>
        private char? _lastChar;
        private bool _pendingSpace;
        private bool _hyphenated;

        public RunBuilder(Func<string, string> resolve) => _resolve = resolve;

        /// <summary>
        /// The live style that control bytes and sequences change in place; TakeRuns does not reset
        /// it, so a bold toggle left open at the end of one paragraph still applies to the next.
        /// </summary>
        public WordStarStyle Style { get; } = new() { ParagraphStyle = NoParagraphStyle };

        /// <summary>
        /// True only when no run has been emitted and no text is pending; a pending soft space
        /// alone leaves the builder empty.
        /// </summary>
        public bool IsEmpty => _runs.Count == 0 && _text.Length == 0;

        public void Append(char c)
        {
            // Soft spaces and soft returns stand for one word space, which is kept only between
            // two visible characters.
            if (_pendingSpace && c is not (' ' or '\t') && _lastChar is not (null or ' ' or '\t'))
                AppendRaw(' ');
            // Any real character, space included, uses up the pending space and ends a soft-hyphen
            // join: "end", soft return, "of" gives "end of", and "end", soft return, space, "of"
            // still gives one space, because the pending one is dropped before the typed space.
            _pendingSpace = false;
            _hyphenated = false;
            AppendRaw(c);
        }

        /// <summary>A soft space or soft return; after a soft hyphen the word continues instead.</summary>
        public void SoftSpace() => _pendingSpace |= !_hyphenated;

        /// <summary>
        /// The hyphen itself is not written; it only blocks the next soft space, so "inter", 1Eh,
        /// soft return, "national" yields "international".
        /// </summary>
        public void SoftHyphen() => _hyphenated = true;

        public void Add(WordStarRun run)
        {
            // Pending text is flushed first, so the inserted run keeps its place in the order of
            // the text.
            Flush();
            _runs.Add(run);
            // Clearing these keeps the text after a note mark or picture from merging into it, and
            // drops a soft space right after it, since no visible character comes before that
            // space.
            _lastStyle = null;
            _lastChar = null;
        }

        public List<WordStarRun> TakeRuns()
        {
            Flush();
            // The list is handed over and replaced, not cleared, so the caller alone holds the
            // returned runs.
            var runs = _runs;
            _runs = new List<WordStarRun>();
            _lastStyle = null;
            _lastChar = null;
            // Spacing state resets so nothing pending carries into the next line, while Style is
            // left as it is.
            _pendingSpace = _hyphenated = false;
            return runs;
        }

        private void AppendRaw(char c)
        {
            // A style change since the pending text began closes that text off as a run; the new
            // character then starts a fresh snapshot.
            if (_textStyle is not null && !_textStyle.EqualsStyle(Style))
                Flush();
            // Cloning matters: Style keeps changing in place, and the snapshot must keep the style
            // the pending characters were written in.
            _textStyle ??= Style.Clone();
            _text.Append(c);
            _lastChar = c;
        }

        private void Flush()
        {
            if (_text.Length == 0 || _textStyle is null)
                return;
            // Each flushed piece is resolved on its own, before it is joined to the run before it.
            string text = _resolve(_text.ToString());
            // A piece in the same style as the run just emitted extends that run rather than
            // starting another.
            if (_lastStyle is not null && _lastStyle.EqualsStyle(_textStyle))
                _runs[^1] = _textStyle.ToRun(_runs[^1].Text + text);
            else
                _runs.Add(_textStyle.ToRun(text));
            _lastStyle = _textStyle;
            _textStyle = null;
            _text.Clear();
        }
    }

    /// <summary>Page settings while dot commands change them.</summary>
    private sealed class PageState
    {
        /// <summary>
        /// Defaults stand until a dot command changes them: 66 lines with 3 top and 8 bottom margin
        /// lines, and text between columns 1 and 65.
        /// </summary>
        public int PageLengthLines = 66, TopMarginLines = 3, BottomMarginLines = 8;
        public int HeaderMarginLines = 2, FooterMarginLines = 2, LineSpacing = 1;
        public int LeftMarginColumn = 1, RightMarginColumn = 65, ColumnCount = 1;
        /// <summary>
        /// Character width in 1/120 inch, where 12 gives 10 characters per inch; LineHeightVmi
        /// stays 0 until .LH sets it.
        /// </summary>
        public int CharacterWidth120ths = 12, LineHeightVmi;
        public double ColumnGutterInches = 0.5, PageHeightInches = 11;
        /// <summary>
        /// Null until .LM or .RM gives an inch measure before the body starts; when set,
        /// PageLeftTwips uses the inch value in place of the column.
        /// </summary>
        public double? LeftMarginInches, RightMarginInches;
        /// <summary>
        /// Left offsets from .PO, one for odd pages and one for even; a .PO with no parity prefix
        /// sets both.
        /// </summary>
        public double PageOffsetInches, EvenPageOffsetInches;
        public bool Justify, LineNumbering, ContinuousUnderline;
        public WordStarNoteNumberFormat FootnoteNumberFormat, EndnoteNumberFormat;

        /// <summary>
        /// Copies each setting into a new WordStarPageSetup, so the result does not change when
        /// later dot commands update this state.
        /// </summary>
        public WordStarPageSetup ToSetup() => new()
        {
            PageLengthLines = PageLengthLines,
            PageHeightInches = PageHeightInches,
            TopMarginLines = TopMarginLines,
            BottomMarginLines = BottomMarginLines,
            HeaderMarginLines = HeaderMarginLines,
            FooterMarginLines = FooterMarginLines,
            LineSpacing = LineSpacing,
            LeftMarginColumn = LeftMarginColumn,
            RightMarginColumn = RightMarginColumn,
            LeftMarginInches = LeftMarginInches,
            RightMarginInches = RightMarginInches,
            ColumnCount = ColumnCount,
            ColumnGutterInches = ColumnGutterInches,
            CharacterWidth120ths = CharacterWidth120ths,
            LineHeightVmi = LineHeightVmi,
            PageOffsetInches = PageOffsetInches,
            EvenPageOffsetInches = EvenPageOffsetInches,
            Justify = Justify,
            LineNumbering = LineNumbering,
            ContinuousUnderline = ContinuousUnderline,
            FootnoteNumberFormat = FootnoteNumberFormat,
            EndnoteNumberFormat = EndnoteNumberFormat,
        };

        /// <summary>
        /// Turns the width into a density: 120 / 12 gives 10 cpi and 120 / 10 gives 12; a
        /// non-positive width falls back to 10.
        /// </summary>
        public double CharactersPerInch => CharacterWidth120ths > 0 ? 120d / CharacterWidth120ths : 10;
    }

    /// <summary>Reads one DOS WordStar file, releases 3.x to 7.0.</summary>
    private sealed class DosReader
    {
        private readonly byte[] _bytes;
        private readonly string _path;
        /// <summary>
        /// Taken once when the reader is built, so every ResolveText and ResolveRunningLine call in
        /// one read receives the same moment.
        /// </summary>
        private readonly DateTime _now = DateTime.Now;
        private readonly PageState _page = new();
        /// <summary>
        /// Builder for the body paragraph being read; notes get their own builders, so their text
        /// never mixes into it.
        /// </summary>
        private readonly RunBuilder _line;
        private readonly List<WordStarParagraph> _paragraphs = new();
        /// <summary>
        /// Numbered separately: a note's number is its position in its own list, so the first
        /// footnote and the first endnote are both 1.
        /// </summary>
        private readonly List<WordStarNote> _footnotes = new(), _endnotes = new(), _comments = new();
        private readonly List<string> _index = new();
        private readonly List<WordStarTocEntry> _toc = new();
        /// <summary>
        /// Entries from .TC1 to .TC9 by level, sorted so Read can lay the levels out in order;
        /// plain .TC entries go to _toc.
        /// </summary>
        private readonly SortedDictionary<int, List<WordStarTocEntry>> _extraToc = new();
        // Rows: header all/odd/even, then footer all/odd/even; columns: lines 1 to 5.
        private readonly string?[,] _running = new string?[6, 5];
        /// <summary>
        /// Tab stops from tab sequences in the current line only; EndLine merges them with _tabs
        /// and then clears them.
        /// </summary>
        private readonly List<WordStarTabStop> _lineTabs = new();
        /// <summary>
        /// Paragraph styles from the style library, keyed by number; stays empty when the file has
        /// no header or the library cannot be read.
        /// </summary>
        private IReadOnlyDictionary<int, WordStarParagraphStyle> _styles = new Dictionary<int, WordStarParagraphStyle>();
        /// <summary>
        /// Release text from the header byte, such as "7.0"; null for headerless files, which are
        /// then labelled "WordStar (DOS)".
        /// </summary>
        private string? _release;

        // Paragraph layout in force for the lines that follow.
        private WordStarAlignment _alignment;
        /// <summary>
        /// Justify and centre are tracked apart so that SetAlignment can derive the alignment from
        /// both.
        /// </summary>
        private bool _justify, _center;
        private int _leftIndent, _rightIndent, _firstIndent, _lineSpacing = 1;
        private bool _wordWrap = true;
        private List<WordStarTabStop> _tabs = new();
        private string? _styleName;

        /// <summary>
        /// _pageBreak and _columnBreak wait for the next paragraph EndLine builds; _bodyStarted
        /// turns true at the first one and switches .LM, .RM, .LS and .PN from page-wide to local
        /// meaning.
        /// </summary>
        private bool _pageBreak, _columnBreak, _bodyStarted;
        /// <summary>
        /// _firstPageNumber can change only before the body starts; _pageNumber advances with each
        /// form feed and .PA and is the page that variables and .TC entries see.
        /// </summary>
        private int _firstPageNumber = 1, _pageNumber = 1;

        public DosReader(byte[] bytes, string path)
        {
            _bytes = bytes;
            _path = path;
            // The body builder resolves text through this reader's ResolveBody, which ties its
            // output to the live page number.
            _line = new RunBuilder(ResolveBody);
        }

        public WordStarDocument Read()
        {
            int i = 0, end = _bytes.Length;
            // A release 5+ file opens with a symmetrical sequence of type 80h; its data runs from
            // offset 4 up to three bytes before the frame's end, leaving out the closing length
            // and 1Dh.
            if (TryFrame(_bytes, 0, end, out int headerEnd) && _bytes[3] == SeqHeader)
            {
                ReadHeader(4, headerEnd - 3);
                i = headerEnd;
            }

            bool lineStart = true;
            // 1Ah ends the text: nothing after the first one is read.
            while (i < end && _bytes[i] != 0x1A)
            {
                byte b = _bytes[i];
                // A dot is a command only in column one; anywhere else it is ordinary text.
                if (lineStart && b == (byte)'.')
                {
                    i = ReadDotCommand(i);
                    continue;
                }

                lineStart = false;
                if (b is 0x0D or 0x8D)
                {
                    // The line feed after a return may carry the high bit, so both 0Ah and 8Ah are
                    // skipped.
                    bool lineFeed = i + 1 < end && _bytes[i + 1] is 0x0A or 0x8A;
                    i += lineFeed ? 2 : 1;
                    // 8Dh is a soft return: the paragraph goes on after it.
                    if (b == 0x8D)
                    {
                        _line.SoftSpace();
                        continue;
                    }

                    EndLine();
                    lineStart = true;
                }
                else if (b == 0x0C)
                {
                    // A form feed at the start of a line does not create an empty paragraph; the
                    // break flag is carried by the next paragraph instead.
                    if (!_line.IsEmpty)
                        EndLine();
                    _pageBreak = true;
                    _pageNumber++;
                    i++;
                    // A CR LF right after the form feed belongs to it, so it does not add an empty
                    // paragraph.
                    if (i + 1 < end && _bytes[i] == 0x0D && _bytes[i + 1] == 0x0A)
                        i += 2;
                    lineStart = true;
                }
                else
                {
                    i = ReadInline(_bytes, i, end, _line);
                }
            }

            // A break still pending at the end yields a final empty paragraph, so the break is
            // kept.
            if (!_line.IsEmpty || _pageBreak)
                EndLine();

            // The page-wide justification is whatever the last .OJ left, since it is only copied
            // here.
            _page.Justify = _justify;
            // Rows 0 and 3 are the plain header and footer; rows 1, 2, 4 and 5 hold the odd and
            // even variants that SetRunning fills.
            var headers = RunningLines(0);
            var footers = RunningLines(3);
            // ExtraTablesOfContents holds one list per level from 1 to the highest level seen,
            // with gaps filled by empty lists: entries at levels 2 and 5 give five lists, of which
            // 1, 3 and 4 are empty.
            return new WordStarDocument
            {
                Era = WordStarEra.Dos,
                HeaderNote = _release is null ? "WordStar (DOS)" : $"WordStar {_release}",
                Page = _page.ToSetup(),
                Paragraphs = _paragraphs,
                Footnotes = _footnotes,
                Endnotes = _endnotes,
                Comments = _comments,
                HeaderLines = headers,
                OddHeaderLines = RunningLines(1),
                EvenHeaderLines = RunningLines(2),
                FooterLines = footers,
                OddFooterLines = RunningLines(4),
                EvenFooterLines = RunningLines(5),
                HeaderText = headers.Count == 0 ? null : string.Join("\n", headers),
                FooterText = footers.Count == 0 ? null : string.Join("\n", footers),
                TableOfContents = _toc,
                ExtraTablesOfContents = _extraToc.Count == 0
                    ? Array.Empty<IReadOnlyList<WordStarTocEntry>>()
                    : Enumerable.Range(1, _extraToc.Keys.Max())
                        .Select(level => (IReadOnlyList<WordStarTocEntry>)(_extraToc.GetValueOrDefault(level) ?? new List<WordStarTocEntry>()))
                        .ToList(),
                IndexEntries = _index,
                FirstPageNumber = _firstPageNumber,
            };
        }

        /// <summary>
        /// Body and notes share this resolver, and it reads _pageNumber at flush time, so text gets
        /// the page number current when its run was completed.
        /// </summary>
        private string ResolveBody(string text) => WordStarVariables.ResolveText(text, _path, _now, _pageNumber);

        /// <summary>
        /// True when a symmetrical sequence (1Dh, length, type, data, length, 1Dh) starts at
        /// <paramref name="start"/> and fits before <paramref name="end"/>.
        /// </summary>
        private static bool TryFrame(byte[] data, int start, int end, out int next)
        {
            // On failure next points one past start, so the caller steps past a 1Dh that opens no
            // valid sequence.
            next = start + 1;
            if (start + 3 > end || data[start] != 0x1D)
                return false;
            // The stored length counts everything after itself: type, data, repeated length and
            // closing 1Dh. A length of 5 gives 8 bytes in all with one data byte, and the minimum
            // total of 7 (a length of 4) means no data.
            int total = ReadU16(data, start + 1) + 3;
            int last = start + total - 1;
            // Both ends must agree: the length bytes before the closing 1Dh have to match the
            // leading ones, or the bytes are not taken as a sequence.
            if (total < 7 || last >= end || data[last] != 0x1D
                || data[last - 2] != data[start + 1] || data[last - 1] != data[start + 2])
                return false;
            next = start + total;
            return true;
        }

        private void ReadHeader(int start, int stop)
        {
            byte release = _bytes[start];
            // Release byte to text: 1 to 9 stay as they are, 10 and up split into tens and units,
            // so 70 reads "7.0" and 55 "5.5"; 0 leaves the release unknown.
            if (release is > 0 and < 10)
                _release = release.ToString(CultureInfo.InvariantCulture);
            else if (release >= 10)
                _release = (release / 10).ToString(CultureInfo.InvariantCulture) + "." + (release % 10).ToString(CultureInfo.InvariantCulture);

            // The style library pointer is read from the header data alone, then parsed against
            // the whole file.
            uint pointer = WordStarStyleLibrary.ReadHeaderPointer(_bytes[start..stop]);
            try
            {
                _styles = WordStarStyleLibrary.Parse(_bytes, pointer);
            }
            catch (IndexOutOfRangeException)
            {
                // A truncated style library leaves the document without paragraph styles.
            }
        }

        /// <summary>Reads one element of text at <paramref name="i"/> and returns where the next begins.</summary>
        private int ReadInline(byte[] data, int i, int end, RunBuilder line)
        {
            byte b = data[i];
            // Checked before the high bit is stripped, since masking A0h would turn the soft space
            // into an ordinary space.
            if (b == 0xA0)
            {
                line.SoftSpace();
                return i + 1;
            }

            // Earlier releases set the high bit on some characters; the character is the low seven bits.
            bool high = b >= 0x80;
            b &= 0x7F;
            if (b >= 0x20)
            {
                // 7Fh, after masking, is dropped.
                if (b != 0x7F)
                    line.Append((char)b);
                return i + 1;
            }

            // Toggles change the builder's live style, so the next character appended starts a new
            // run.
            WordStarStyle style = line.Style;
            switch (b)
            {
                case 0x02: style.Bold = !style.Bold; break;
                case 0x04: style.DoubleStrike = !style.DoubleStrike; break;
                case 0x13: style.Underline = !style.Underline; break;
                case 0x14: style.Superscript = !style.Superscript; break;
                case 0x16: style.Subscript = !style.Subscript; break;
                case 0x18: style.Strikeout = !style.Strikeout; break;
                case 0x19: style.Italic = !style.Italic; break;
                case 0x0F: line.Append('\u00A0'); break;
                case 0x09: line.Append('\t'); break;
                // Line feeds always land here, while returns and form feeds do so only inside note
                // text or with the high bit set; each one only adds a soft space.
                case 0x0A or 0x0D or 0x0C: line.SoftSpace(); break;
                case 0x1E or 0x1F: line.SoftHyphen(); break;
                // With the high bit set, 9Bh and 9Dh are not escapes and fall through to the
                // single-byte step at the end.
                case 0x1B when !high:
                    // Extended character: 1Bh, the code page 437 byte, 1Ch.
                    if (i + 2 < end && data[i + 2] == 0x1C)
                    {
                        // Only when 1Ch sits two bytes on is this an extended character; otherwise
                        // the lone 1Bh is skipped and the next byte read normally.
                        line.Append(Cp437.GetString(data, i + 1, 1)[0]);
                        return i + 3;
                    }
                    break;
                case 0x1D when !high:
                    // A valid sequence passes its type and the data bounds, which stop before the
                    // trailing length and 1Dh, to ReadSequence; for an invalid one next is i + 1,
                    // so only the 1Dh is skipped.
                    if (TryFrame(data, i, end, out int next))
                        ReadSequence(data[i + 3], data, i + 4, next - 3, line);
                    return next;
            }

            return i + 1;
        }

        private void ReadSequence(byte type, byte[] data, int start, int stop, RunBuilder line)
        {
            // Length of the data alone; the guards below keep each fixed-size field inside it, and
            // sequences of other types, or too short, pass with no effect.
            int length = stop - start;
            switch (type)
            {
                case SeqFont when length >= 4:
                    // Font data is two little-endian words: typestyle at the start, height at
                    // start + 2.
                    line.Style.FontFamily = WordStarFonts.FamilyFromTypestyle(ReadU16(data, start));
                    line.Style.FontSizePt = WordStarFonts.SizePtFromHeightVmi(ReadU16(data, start + 2));
                    break;
                case SeqColor when length >= 1:
                    line.Style.ColorHex = WordStarFonts.ColorHex(data[start]);
                    break;
                case SeqFootnote:
                    AddNote(WordStarNoteKind.Footnote, _footnotes, data, start, stop, line);
                    break;
                case SeqEndnote:
                    AddNote(WordStarNoteKind.Endnote, _endnotes, data, start, stop, line);
                    break;
                case SeqComment:
                    AddNote(WordStarNoteKind.Comment, _comments, data, start, stop, line);
                    break;
                case SeqGraphic:
                    AddGraphic(PlainText(data, start, stop, untilNul: true).Trim(), line);
                    break;
                case SeqTab or SeqDotLeader when length >= 3:
                    // The stop applies to this line only, and the tab character the sequence
                    // stands for is written as well; the first data byte is the kind, with unknown
                    // kinds read as Left, and the next two bytes are the position.
                    _lineTabs.Add(new WordStarTabStop
                    {
                        PositionTwips = WordStarMeasurements.HmiToTwips(ReadU16(data, start + 1)),
                        Kind = Enum.IsDefined((WordStarTabKind)data[start]) ? (WordStarTabKind)data[start] : WordStarTabKind.Left,
                        Leader = type == SeqDotLeader ? '.' : null,
                    });
                    line.Append('\t');
                    break;
                case SeqIndex:
                    // Index and graphic names stop at the first NUL; an index entry that is empty
                    // after trimming is dropped.
                    string entry = PlainText(data, start, stop, untilNul: true).Trim();
                    if (entry.Length > 0)
                        _index.Add(entry);
                    break;
                case SeqParagraphStyle when length >= 2:
                    ApplyParagraphStyle(ReadU16(data, start), line);
                    break;
            }
        }

        private void AddNote(WordStarNoteKind kind, List<WordStarNote> notes, byte[] data, int start, int stop, RunBuilder line)
        {
            // A fresh builder starts from default formatting, so the body's open toggles do not
            // carry into the note and the note's do not carry back.
            var builder = new RunBuilder(ResolveBody);
            // ReadInline is bounded by the sequence's data end, so an escape or nested sequence
            // cannot run past the note.
            for (int i = start; i < stop;)
                i = ReadInline(data, i, stop, builder);
            var runs = builder.TakeRuns();
            // Numbers continue from the notes already in this list: the third footnote gets 3,
            // however many endnotes came between.
            int number = notes.Count + 1;
            string marker = number.ToString(CultureInfo.InvariantCulture);
            notes.Add(new WordStarNote
            {
                Kind = kind,
                Number = number,
                Marker = marker,
                Text = string.Concat(runs.Select(r => r.Text)).Trim(),
                Runs = runs,
            });
            // Comments stay out of the text; notes leave their reference mark where they stand.
            if (kind != WordStarNoteKind.Comment)
                line.Add(new WordStarRun { Text = marker, Superscript = true, NoteKind = kind, NoteNumber = number });
        }

        private void AddGraphic(string name, RunBuilder line)
        {
            if (name.Length == 0)
                return;
            // When the picture loads it becomes an image run; otherwise its name in brackets is
            // written in its place, marked MissingGraphic.
            if (WordStarGraphicResolver.TryLoad(_path, name, out byte[] png, out int width, out int height, out string? fileName))
                line.Add(new WordStarRun { ImagePng = png, ImageWidthPx = width, ImageHeightPx = height, ImageName = fileName });
            else
                line.Add(new WordStarRun { Text = "[" + name + "]", MissingGraphic = true });
        }

        private void ApplyParagraphStyle(int number, RunBuilder line)
        {
            // An unknown number, or any number when no library was read, changes nothing.
            if (!_styles.TryGetValue(number, out var style))
                return;
            _styleName = style.Name;
            // Each setting the style leaves null keeps the value already in force; tab stops are
            // replaced only when the style defines some.
            _alignment = style.Alignment ?? _alignment;
            _leftIndent = style.LeftMarginTwips ?? _leftIndent;
            _rightIndent = style.RightMarginTwips ?? _rightIndent;
            _firstIndent = style.FirstLineIndentTwips ?? _firstIndent;
            _lineSpacing = style.LineSpacing ?? _lineSpacing;
            _wordWrap = style.WordWrap ?? _wordWrap;
            if (style.TabStops.Count > 0)
                _tabs = style.TabStops.ToList();

            // Character formatting goes onto the live run style, so text after this point starts a
            // run in the style's font and attributes; flags the style leaves null stay as they
            // were.
            WordStarStyle runStyle = line.Style;
            runStyle.ParagraphStyle = style;
            runStyle.FontFamily = style.FontFamily ?? runStyle.FontFamily;
            runStyle.FontSizePt = style.FontSizePt ?? runStyle.FontSizePt;
            runStyle.ColorHex = style.ColorHex ?? runStyle.ColorHex;
            runStyle.Bold = style.Bold ?? runStyle.Bold;
            runStyle.Italic = style.Italic ?? runStyle.Italic;
            runStyle.Underline = style.Underline ?? runStyle.Underline;
            runStyle.Strikeout = style.Strikeout ?? runStyle.Strikeout;
        }

        private void EndLine()
        {
            var runs = _line.TakeRuns();
            // A paragraph whose runs hold only whitespace, with no picture or note mark, is a
            // blank line; a line with no runs at all also counts, since All is true on an empty
            // list.
            bool blank = runs.All(r => r.Text.Trim().Length == 0 && r.ImagePng is null && r.NoteKind is null);
            // Tab stops combine the paragraph tabs in force with those from this line's tab
            // sequences, ordered by position.
            _paragraphs.Add(new WordStarParagraph
            {
                IsBlankLine = blank,
                Runs = blank ? Array.Empty<WordStarRun>() : runs,
                PageBreakBefore = _pageBreak,
                ColumnBreakBefore = _columnBreak,
                Alignment = _alignment,
                StyleName = _styleName,
                LeftIndentTwips = _leftIndent,
                RightIndentTwips = _rightIndent,
                FirstLineIndentTwips = _firstIndent,
                LineSpacing = _lineSpacing,
                WordWrap = _wordWrap,
                TabStops = _tabs.Concat(_lineTabs).OrderBy(t => t.PositionTwips).ToArray(),
            });
            _lineTabs.Clear();
            // Break flags apply to this one paragraph, then reset.
            _pageBreak = _columnBreak = false;
            // From here on .LM, .RM, .LS and .PN no longer set page-wide values.
            _bodyStarted = true;
        }

        /// <summary>Text of a command line or sequence: printable characters only.</summary>
        private static string PlainText(byte[] data, int start, int stop, bool untilNul = false)
        {
            var sb = new StringBuilder(stop - start);
            for (int i = start; i < stop; i++)
            {
                byte b = data[i];
                // Graphic and index names end at a NUL; dot command lines pass untilNul as false
                // and read to the end.
                if (b == 0 && untilNul)
                    break;
                if (b == 0x1B && i + 2 < stop && data[i + 2] == 0x1C)
                {
                    sb.Append(Cp437.GetString(data, i + 1, 1));
                    i += 2;
                }
                else if (b == 0x1D && TryFrame(data, i, stop, out int next))
                {
                    // An embedded sequence is skipped whole; the loop's increment then lands on
                    // next.
                    i = next - 1;
                }
                else if ((b & 0x7F) is >= 0x20 and < 0x7F || b == 0x09)
                {
                    // Bytes are tested after masking to seven bits, so a printable character with
                    // the high bit set still counts; other control bytes are dropped.
                    sb.Append((char)(b & 0x7F));
                }
            }
            return sb.ToString();
        }

        private int ReadDotCommand(int start)
        {
            int stop = start;
            // The command runs to the first return, soft return, line feed or 1Ah.
            while (stop < _bytes.Length && _bytes[stop] is not (0x0D or 0x8D or 0x0A or 0x1A))
                stop++;
            RunDotCommand(PlainText(_bytes, start, stop));
            // At most one return and then one line feed are consumed; a stop at 1Ah is left in
            // place so the main loop ends there.
            if (stop < _bytes.Length && _bytes[stop] is 0x0D or 0x8D)
                stop++;
            if (stop < _bytes.Length && _bytes[stop] is 0x0A or 0x8A)
                stop++;
            return stop;
        }

        private void RunDotCommand(string line)
        {
            // ".." and .IG lines are comments; a command name is the two characters after the dot.
            if (line.Length < 3 || line[1] == '.')
                return;
            // Names compare in upper case and the argument is everything after the two letters, so
            // ".pl66" and ".PL 66" both read as PL.
            string name = line.Substring(1, 2).ToUpperInvariant();
            string arg = line[3..];
            // A digit right after .TC picks a numbered contents list: ".TC2 Scope #" adds "Scope"
            // to level 2, while ".TC Scope" falls through to the plain case below.
            if (name == "TC" && arg.Length > 0 && arg[0] is >= '1' and <= '9')
            {
                AddContentsEntry(arg[0] - '0', arg[1..]);
                return;
            }

            arg = arg.Trim();
            double cpi = _page.CharactersPerInch;
            // An empty argument counts as on, so ".OJ" alone turns justification on, while "OFF"
            // in any case or "0" turns it off.
            bool on = !arg.StartsWith("OFF", StringComparison.OrdinalIgnoreCase) && arg != "0";
            switch (name)
            {
                case "PL":
                    if (Lines(arg) is { } pageLines)
                    {
                        _page.PageLengthLines = pageLines;
                        // The height assumes six lines per inch: 66 lines give 11 inches.
                        _page.PageHeightInches = pageLines / 6.0;
                    }
                    break;
                case "MT": _page.TopMarginLines = Lines(arg) ?? _page.TopMarginLines; break;
                case "MB": _page.BottomMarginLines = Lines(arg) ?? _page.BottomMarginLines; break;
                case "HM": _page.HeaderMarginLines = Lines(arg) ?? _page.HeaderMarginLines; break;
                case "FM": _page.FooterMarginLines = Lines(arg) ?? _page.FooterMarginLines; break;
                case "PO":
                    // A parity prefix limits the offset to odd or even pages; a column count is
                    // turned into inches at the current pitch, so 8 columns at 10 cpi give 0.8
                    // inch.
                    string offset = WordStarMeasurements.StripParityPrefix(arg, out var parity);
                    if (WordStarMeasurements.TryParseColumnsOrInches(offset, cpi, out int offsetColumns, out double? offsetInches))
                    {
                        double inches = offsetInches ?? offsetColumns / cpi;
                        if (parity != WordStarPageParity.Even)
                            _page.PageOffsetInches = inches;
                        if (parity != WordStarPageParity.Odd)
                            _page.EvenPageOffsetInches = inches;
                    }
                    break;
                // Zero, negative or unreadable widths keep the previous value.
                case "CW": _page.CharacterWidth120ths = Number(arg) is > 0 and var width ? width : _page.CharacterWidth120ths; break;
                // Line height is given in 1/48 inch; 30 twips each.
                case "LH": _page.LineHeightVmi = Number(arg) is > 0 and var height ? height * 30 : _page.LineHeightVmi; break;
                case "LS":
                    // Only 1 to 9 are accepted; before the first paragraph the value also becomes
                    // the page default.
                    if (Number(arg) is >= 1 and <= 9 and var spacing)
                    {
                        _lineSpacing = spacing;
                        if (!_bodyStarted)
                            _page.LineSpacing = spacing;
                    }
                    break;
                case "OJ": _justify = on; SetAlignment(); break;
                case "OC": _center = on; SetAlignment(); break;
                case "AW": _wordWrap = on; break;
                case "CO":
                    var columns = WordStarMeasurements.Tokens(arg).ToList();
                    // The first token is the column count, at least 1; the optional second is the
                    // gutter, in columns at the current pitch or in inches.
                    if (columns.Count > 0 && Number(columns[0]) is >= 1 and var count)
                        _page.ColumnCount = count;
                    if (columns.Count > 1 && WordStarMeasurements.TryParseColumnsOrInches(columns[1], cpi, out int gutterColumns, out double? gutterInches))
                        _page.ColumnGutterInches = gutterInches ?? gutterColumns / cpi;
                    break;
                case "CB": _columnBreak = true; break;
                case "L#": _page.LineNumbering = on; break;
                case "PN":
                    // Sets the number of the current page; before any paragraph it also becomes
                    // the number the document starts at.
                    if (Number(arg) is { } first)
                    {
                        _pageNumber = first;
                        if (!_bodyStarted)
                            _firstPageNumber = first;
                    }
                    break;
                case "PA":
                    // Marks the break on the next paragraph built and advances the page count, as
                    // a form feed does.
                    _pageBreak = true;
                    _pageNumber++;
                    break;
                case "PE":
                    // The endnote marker paragraph is added directly, so it takes no pending break
                    // flags and does not count as the start of the body.
                    _paragraphs.Add(new WordStarParagraph { PrintEndnotesHere = true });
                    break;
                case "UL": _page.ContinuousUnderline = on; break;
                case "F#": _page.FootnoteNumberFormat = NumberFormat(arg); break;
                case "E#": _page.EndnoteNumberFormat = NumberFormat(arg); break;
                case "LM" or "RM" or "PM": SetMargin(name, arg, cpi); break;
                case "TB": SetTabs(arg, cpi); break;
                case "HE": SetRunning(0, 1, arg); break;
                case "FO": SetRunning(3, 1, arg); break;
                case "H1" or "H2" or "H3" or "H4" or "H5": SetRunning(0, name[1] - '0', arg); break;
                case "F1" or "F2" or "F3" or "F4" or "F5": SetRunning(3, name[1] - '0', arg); break;
                // A .TC without a level digit goes to the main contents list.
                case "TC": AddContentsEntry(0, arg); break;
                case "XE":
                    if (arg.Length > 0)
                        _index.Add(arg);
                    break;
                // .CP asks for a page break only when too few lines are left, which needs the
                // printed layout; like other commands it makes no paragraph.
            }
        }

        /// <summary>
        /// Only the first token of the argument is read; a token that is not an integer, or no
        /// token, gives null.
        /// </summary>
        private static int? Number(string arg) =>
            int.TryParse(WordStarMeasurements.Tokens(arg).FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : null;

        /// <summary>A count of lines, or an inch measure at six lines per inch.</summary>
        private static int? Lines(string arg)
        {
            string? token = WordStarMeasurements.Tokens(arg).FirstOrDefault();
            // An inch measure is tried first and rounded to whole lines at six per inch, so 1.5
            // inches give 9 lines; otherwise a whole count of zero or more is taken.
            if (token is not null && WordStarMeasurements.TryParseInches(token, out double inches))
                return (int)Math.Round(inches * 6);
            return Number(arg) is >= 0 and var lines ? lines : null;
        }

        /// <summary>
        /// Only the first character of the argument is examined; an empty argument gives the Arabic
        /// default.
        /// </summary>
        private static WordStarNoteNumberFormat NumberFormat(string arg) => arg.FirstOrDefault() switch
        {
            'a' or 'A' => WordStarNoteNumberFormat.Letters,
            'i' or 'I' => WordStarNoteNumberFormat.Roman,
            '*' => WordStarNoteNumberFormat.Symbols,
            _ => WordStarNoteNumberFormat.Arabic,
        };

        /// <summary>
        /// Centring takes precedence: with both .OC and .OJ on, lines are centred.
        /// </summary>
        private void SetAlignment() =>
            _alignment = _center ? WordStarAlignment.Center : _justify ? WordStarAlignment.Justify : WordStarAlignment.Left;

        /// <summary>
        /// Where the page text begins, in twips from the paper's left edge: the inch margin if one
        /// was given, otherwise the start of the left margin column.
        /// </summary>
        private int PageLeftTwips(double cpi) => _page.LeftMarginInches is { } inches
            ? (int)Math.Round(inches * WordStarMeasurements.TwipsPerInch)
            : WordStarMeasurements.ColumnsToTwips(_page.LeftMarginColumn - 1, cpi);

        /// <summary>
        /// Before the text begins, .LM and .RM set the page margins; later they indent the
        /// paragraphs from those margins.
        /// </summary>
        private void SetMargin(string name, string arg, double cpi)
        {
            if (!WordStarMeasurements.TryParseColumnsOrInches(arg, cpi, out int column, out double? inches))
                return;
            // .PM always acts as a paragraph indent; .LM and .RM change the page margins only
            // while no paragraph has been built.
            if (!_bodyStarted && name != "PM")
            {
                if (name == "LM")
                {
                    _page.LeftMarginColumn = column;
                    _page.LeftMarginInches = inches;
                }
                else
                {
                    _page.RightMarginColumn = column;
                    _page.RightMarginInches = inches;
                }
                return;
            }

            // A left edge is where column n starts; a right edge is where column n ends.
            int edge = inches is { } value
                ? (int)Math.Round(value * WordStarMeasurements.TwipsPerInch)
                : WordStarMeasurements.ColumnsToTwips(name == "RM" ? column : column - 1, cpi);
            switch (name)
            {
                case "LM":
                    _leftIndent = WordStarMeasurements.LeftMarginEdgeToIndentTwips(edge, PageLeftTwips(cpi));
                    break;
                case "PM":
                    // The first-line indent is the .PM edge's distance from the page text edge
                    // minus the current left indent, so it is relative to the paragraph's left
                    // edge and depends on any .LM before it.
                    _firstIndent = edge - PageLeftTwips(cpi) - _leftIndent;
                    break;
                default:
                    // The right indent needs the page width and right margin, taken from the page
                    // setup as it stands now.
                    PdfPageSetup pdf = _page.ToSetup().ToPdfPageSetup();
                    _rightIndent = WordStarMeasurements.RightMarginEdgeToIndentTwips(
                        edge,
                        (int)(pdf.PageWidthInches * WordStarMeasurements.TwipsPerInch),
                        (int)(pdf.MarginRightInches * WordStarMeasurements.TwipsPerInch));
                    break;
            }
        }

        private void SetTabs(string arg, double cpi)
        {
            var tabs = new List<WordStarTabStop>();
            foreach (string token in WordStarMeasurements.Tokens(arg))
            {
                // A '#' before a stop makes it a decimal tab.
                bool isDecimal = token.StartsWith('#');
                // Tokens that do not parse are skipped, and the other stops are kept.
                if (!WordStarMeasurements.TryParseColumnsOrInches(token.TrimStart('#'), cpi, out int column, out double? inches))
                    continue;
                int edge = inches is { } value
                    ? (int)Math.Round(value * WordStarMeasurements.TwipsPerInch)
                    : WordStarMeasurements.ColumnsToTwips(column - 1, cpi);
                // Stops are measured from the page text edge and clamped at 0, so a stop left of
                // the margin lands on the margin.
                tabs.Add(new WordStarTabStop
                {
                    PositionTwips = Math.Max(0, edge - PageLeftTwips(cpi)),
                    Kind = isDecimal ? WordStarTabKind.Decimal : WordStarTabKind.Left,
                });
            }
            // A .TB line replaces the whole tab set; no stops from earlier .TB lines remain.
            _tabs = tabs;
        }

        private void SetRunning(int row, int lineNumber, string arg)
        {
            // A parity prefix moves the line into the odd or even row by adding the parity to the
            // header or footer base row.
            string text = WordStarMeasurements.StripParityPrefix(arg, out var parity);
            // The page number stays '#', which the writers turn into each page's number.
            _running[row + (int)parity, lineNumber - 1] = WordStarVariables.ResolveRunningLine(text, _path, _now);
        }

        private IReadOnlyList<string> RunningLines(int row)
        {
            int count = 5;
            while (count > 0 && string.IsNullOrEmpty(_running[row, count - 1]))
                count--;
            return Enumerable.Range(0, count).Select(line => _running[row, line] ?? "").ToList();
        }

        private void AddContentsEntry(int level, string arg)
        {
            // '#' marks where the page number goes: the text stands before it.
            int hash = arg.IndexOf('#');
            // "Scope ..... #" becomes the text "Scope" with the current page number; without '#',
            // the whole trimmed argument is the text and no page number is recorded.
            var entry = new WordStarTocEntry
            {
                Text = (hash >= 0 ? arg[..hash] : arg).Trim().TrimEnd('.').TrimEnd(),
                PageNumber = hash >= 0 ? _pageNumber : null,
            };
            // Level 0 is the main list; a numbered level gets its list on first use.
            if (level == 0)
                _toc.Add(entry);
            else if (_extraToc.TryGetValue(level, out var list))
                list.Add(entry);
            else
                _extraToc[level] = new List<WordStarTocEntry> { entry };
        }
    }
}
