/*
 * Builds DOS-era documents with the WordStarBytes helpers, writes them into a TempFolder and
 * checks what WordStarParser makes of them. The checks cover runs and their styles, paragraphs,
 * page setup from dot commands, running lines, notes, contents and index entries, and release
 * styles. One test drives WordStarFormatConverter.ConvertManyAsync through six formats and reads
 * the DOCX and ODT parts back with ZipEntry. Others check WordStarWriters output directly,
 * sniffing and extension detection, and that damaged input is skipped instead of throwing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Conversion.WordStar;
using static WpdConverter.Core.Tests.WordStarBytes;

namespace WpdConverter.Core.Tests;

public class WordStarParserTests
{
    /// <summary>
    /// The name is part of the input, since the era can follow the extension and "&amp;\&amp;" in
    /// running lines prints the file name. Reused names overwrite earlier files, which works
    /// because each parse finishes before the next write.
    /// </summary>
    private static WordStarDocument ParseBytes(TempFolder folder, byte[] content, string name = "DOC.WS") =>
        WordStarParser.Parse(folder.File(name, content));

    /// <summary>
    /// Joins a paragraph's run texts and drops their formatting, for plain comparisons.
    /// </summary>
    private static string Text(WordStarParagraph paragraph) => string.Concat(paragraph.Runs.Select(r => r.Text));

    private static string ZipEntry(string path, string entry)
    {
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public async Task DosFile_ConvertsToEveryNativeFormat()
    {
        using var folder = new TempFolder();
        // A real picture beside the input lets the graphic sequence resolve to an image. The later
        // MISSING.PIX case shows the placeholder produced when no file is found.
        using (var picture = new Bitmap(4, 3))
            picture.Save(Path.Combine(folder.Path, "LOGO.PNG"), ImageFormat.Png);
        // The 'a' with its high bit set still reads as 'a', and the 8Dh soft return joins the
        // lines with a space. The 1Bh/1Ch pair yields the é asserted below, and the 0x01 sequence
        // switches to the font that HTML names Times New Roman. The 0Ch byte puts a page break
        // before "Second page", and 1Ah ends the text.
        string input = folder.File("REPORT.WS", Join(
            Header(5),
            ".MT 6\r\n.LM 11\r\n.RM 75\r\n.HE Report page #\r\n",
            "Hello \u0002bold\u0002 text that wr", new byte[] { (byte)'a' | 0x80 }, "ps\u008D\naround.",
            Sequence(0x02, Latin("A note")), "\r\n",
            "Caf\u001B\u0082\u001C ", Sequence(0x01, 5, 0, 240, 0), "Times\r\n",
            Sequence(0x05, Latin("LOGO.PNG\0")), "\r\n",
            "\u000CSecond page\r\n\u001A"));

        string[] names = ["out.txt", "out.html", "out.md", "out.rtf", "out.docx", "out.odt"];
        OutputFormat[] formats = [OutputFormat.Txt, OutputFormat.Html, OutputFormat.Markdown, OutputFormat.Rtf, OutputFormat.Docx, OutputFormat.Odt];
        var outputs = names.Select((n, i) => (formats[i], Path.Combine(folder.Path, n))).ToList();
        int progress = 0;
        // The callback receives the count of formats written so far, so its last value must reach
        // 6.
        var result = await WordStarFormatConverter.ConvertManyAsync(input, outputs, onNativeFormatWritten: (done, _) => progress = done);

        Assert.True(result.Success, result.Error);
        Assert.Equal(6, progress);
        string text = File.ReadAllText(outputs[0].Item2);
        Assert.Contains("Report page #", text);
        // The footnote's reference number "1" follows the text it was attached to.
        Assert.Contains("Hello bold text that wraps around.1", text);
        Assert.Contains("Café Times", text);
        Assert.Contains("[LOGO.PNG]", text);
        Assert.Contains("1. A note", text);
        string html = File.ReadAllText(outputs[1].Item2);
        Assert.Contains("<strong>bold</strong>", html);
        // With no .PL the page stays 11 in. Top is 6 lines = 1 in and left is column 11 = 1 in.
        // Columns 11 to 75 leave 1 in on the right. The default 8 lines of bottom margin are 8/6 ≈
        // 1.333 in.
        Assert.Contains("@page{size:8.5in 11in;margin:1in 1in 1.333in 1in;}", html);
        Assert.Contains("font-family:&#39;Times New Roman&#39;", html);
        Assert.Contains("<div style=\"page-break-before:always\"></div>", html);
        Assert.Contains("<img class=\"ws-graphic\"", html);
        Assert.Contains("**bold**", File.ReadAllText(outputs[2].Item2));
        string rtf = File.ReadAllText(outputs[3].Item2);
        Assert.Contains("{\\footnote", rtf);
        Assert.Contains("Second page", rtf);
        string docx = ZipEntry(outputs[4].Item2, "word/document.xml");
        Assert.Contains("<w:footnoteReference w:id=\"1\" />", docx);
        Assert.Contains("<w:pageBreakBefore />", docx);
        Assert.Matches("<a:graphicData uri=\"[^\"]+/picture\">", docx);
        Assert.Contains("Second page", ZipEntry(outputs[5].Item2, "content.xml"));

        Assert.True(WordStarFormatConverter.TryGetPreviewText(input, 20, out string preview, out string? error), error);
        // The header line comes first in the preview, and the 20-character limit then cuts into
        // the body.
        Assert.Equal(("Report page #" + Environment.NewLine + "Hello bold")[..20], preview);
    }

    [Fact]
    public void Parse_SendsWindowsAnd2000FilesToTheirReaders()
    {
        using var folder = new TempFolder();
        // The last two files hold the same plain text; only the extension decides between the
        // Windows and DOS eras.
        var windows = ParseBytes(folder, Latin("# VV # 2.0\r\nA Windows document paragraph.\r\n"));
        var ws2000 = ParseBytes(folder, Latin("\u007F WS2000\u007FText of a document.\u007FPIC.PCX\u00FF\u00FF\u007F\n\n"));
        var byExtension = ParseBytes(folder, Latin("Plain prose saved by Windows.\r\n"), "NOTE.WSD");
        var dos = ParseBytes(folder, Latin("Plain prose saved by Windows.\r\n"), "NOTE.WS");

        Assert.Equal(WordStarEra.Windows, windows.Era);
        Assert.Equal("WordStar for Windows 2.0", windows.HeaderNote);
        Assert.Equal(WordStarEra.WordStar2000, ws2000.Era);
        // The graphic's file name is padded with FFh bytes.
        Assert.Contains(ws2000.Paragraphs.SelectMany(p => p.Runs), r => r.MissingGraphic && r.Text == "[PIC.PCX]");
        Assert.Equal(WordStarEra.Windows, byExtension.Era);
        Assert.Equal(WordStarEra.Dos, dos.Era);
    }

    [Theory]
    [InlineData("\u001D\u0008\u0000\u0080abcd\u0008\u0000\u001DText", true)]
    [InlineData("Soft\u008D\nreturn", true)]
    [InlineData("word\u00A0\u00A0soft spaces", true)]
    [InlineData("some \u0002bold\u0002 text", true)]
    [InlineData("Text\r\n.pa\r\nmore", true)]
    [InlineData("# VV # 1.0\r\n", true)]
    [InlineData("\u007F WS2000\u007F", true)]
    [InlineData("Plain text.\r\n..and an ellipsis line\r\n.NET\r\n", false)]
    [InlineData("UTF-8 no\u00C2\u00A0break\u00C2\u00A0spaces", false)]
    [InlineData("binary\0\u0002\u0002", false)]
    public void SniffIsWordStar_TellsWordStarContent(string content, bool expected)
    {
        using var folder = new TempFolder();
        Assert.Equal(expected, WordStarParser.SniffIsWordStar(folder.File("file.bin", content)));
        // A missing file gives false rather than an exception.
        Assert.False(WordStarParser.SniffIsWordStar(Path.Combine(folder.Path, "missing.ws")));
    }

    [Theory]
    [InlineData("a.ws", true)]
    [InlineData("A.WS4", true)]
    [InlineData("a.Ws7", true)]
    [InlineData("a.wsd", true)]
    [InlineData("a.WST", true)]
    [InlineData("a.ws8", false)]
    [InlineData("a.wsx", false)]
    [InlineData("a.txt", false)]
    [InlineData("ws", false)]
    public void IsWordStarExtension_TakesTheWordStarExtensions(string path, bool expected) =>
        Assert.Equal(expected, WordStarParser.IsWordStarExtension(path));

    [Fact]
    public void PrintControls_ToggleStylesAndEqualNeighboursMerge()
    {
        using var folder = new TempFolder();
        // 02h marks bold, 19h italic, 13h underline, 18h strikeout, 14h superscript, 16h subscript
        // and 04h double strike. The two bold pairs around b and c merge into one run. 0Fh gives a
        // no-break space, 09h a tab, and 10h and 01h add no text.
        var doc = ParseBytes(folder, Latin(
            "a \u0002b\u0002\u0002c\u0002 \u0019i\u0019\u0013u\u0013\u0018s\u0018\u0014p\u0014\u0016q\u0016\u0004d\u0004" +
            "\u000F\u0009\u0010\u0001x\r\n"));

        var runs = doc.Paragraphs.Single().Runs;
        Assert.Equal(["a ", "bc", " ", "i", "u", "s", "p", "q", "d", "\u00A0\tx"], runs.Select(r => r.Text));
        Assert.True(runs[1].Bold);
        Assert.True(runs[3].Italic);
        Assert.True(runs[4].Underline);
        Assert.True(runs[5].Strikeout);
        Assert.True(runs[6].Superscript);
        Assert.True(runs[7].Subscript);
        // Double strike is also reported as bold.
        Assert.True(runs[8].DoubleStrike && runs[8].Bold);
        Assert.False(runs[9].Bold || runs[9].Italic || runs[9].Underline);
    }

    [Fact]
    public void LineRules_JoinSoftBreaksAndKeepHardOnes()
    {
        using var folder = new TempFolder();
        // 1Fh before a soft return is dropped, which joins "hy" and "phen". Two A0h soft spaces
        // give one space, and EFh with its high bit cleared is 'o'. A whitespace-only line counts
        // as blank, and nothing after 1Ah is read.
        var doc = ParseBytes(folder, Join(
            "wrapped\u008D\nline, hy\u001F\u008D\nphen, soft\u00A0\u00A0 space, Hell", new byte[] { 0xEF },
            " \u001B\u00E1\u001C\r\n",
            "\r\n",
            "  \r\n",
            "last\r\n\u001Aafter the end"));

        Assert.Equal(4, doc.Paragraphs.Count);
        Assert.Equal("wrapped line, hyphen, soft space, Hello ß", Text(doc.Paragraphs[0]));
        Assert.True(doc.Paragraphs[1].IsBlankLine);
        Assert.True(doc.Paragraphs[2].IsBlankLine);
        Assert.Equal("last", Text(doc.Paragraphs[3]));
        // Without a release header sequence, the note falls back to the plain DOS label.
        Assert.Equal("WordStar (DOS)", doc.HeaderNote);
    }

    [Fact]
    public void DotCommands_SetThePageSetupAndMakeNoParagraph()
    {
        using var folder = new TempFolder();
        // Only "Text" and "Centred" become paragraphs. .OC ON after .OJ ON makes the later
        // paragraph centred, .AW OFF turns off wrapping, and .CB sets a column break on the next
        // paragraph. .PL 60 is 10 in, and .FM 1" is 6 lines. .PO EVEN moves only the even-page
        // offset.
        var doc = ParseBytes(folder, Latin(
            ".PL 60\r\n.MT 6\r\n.MB 5\r\n.HM 3\r\n.FM 1\"\r\n.PO EVEN 1\"\r\n.CW 10\r\n.LH 10\r\n.LS 2\r\n" +
            ".CO 2,0.25\"\r\n.L# ON\r\n.UL on\r\n.PN 5\r\n.F# a\r\n.OJ ON\r\nText\r\n.OC ON\r\n.AW OFF\r\n.CB\r\nCentred\r\n"));

        var page = doc.Page;
        Assert.Equal((60, 10.0, 6, 5, 3, 6), (page.PageLengthLines, page.PageHeightInches, page.TopMarginLines, page.BottomMarginLines, page.HeaderMarginLines, page.FooterMarginLines));
        Assert.Equal((0.0, 1.0), (page.PageOffsetInches, page.EvenPageOffsetInches));
        Assert.Equal((10, 300, 2, 2, 0.25), (page.CharacterWidth120ths, page.LineHeightVmi, page.LineSpacing, page.ColumnCount, page.ColumnGutterInches));
        Assert.True(page.LineNumbering && page.ContinuousUnderline && page.Justify);
        Assert.Equal(WordStarNoteNumberFormat.Letters, page.FootnoteNumberFormat);
        Assert.Equal(5, doc.FirstPageNumber);
        Assert.Equal(2, doc.Paragraphs.Count);
        Assert.Equal(WordStarAlignment.Justify, doc.Paragraphs[0].Alignment);
        Assert.Equal((WordStarAlignment.Center, false, true), (doc.Paragraphs[1].Alignment, doc.Paragraphs[1].WordWrap, doc.Paragraphs[1].ColumnBreakBefore));
    }

    [Fact]
    public void MarginAndTabCommands_IndentFromThePageMargins()
    {
        using var folder = new TempFolder();
        // Indents are measured from the page margins set by the first .LM and .RM: 5 columns = 720
        // twips. .PM 11 puts the first line back at the margin (-720). Tab stops are also measured
        // from column 11: 21 gives 1440, #31 a decimal stop at 2880, and 3.5" minus the 1" margin
        // gives 3600.
        var doc = ParseBytes(folder, Latin(
            ".LM 11\r\n.RM 75\r\nFirst\r\n.LM 16\r\n.PM 11\r\n.RM 70\r\n.TB 21,#31,3.5\"\r\nSecond\r\n"));

        Assert.Equal((11, 75), (doc.Page.LeftMarginColumn, doc.Page.RightMarginColumn));
        var first = doc.Paragraphs[0];
        Assert.Equal((0, 0, 0), (first.LeftIndentTwips, first.RightIndentTwips, first.FirstLineIndentTwips));
        var second = doc.Paragraphs[1];
        Assert.Equal((720, 720, -720), (second.LeftIndentTwips, second.RightIndentTwips, second.FirstLineIndentTwips));
        Assert.Equal(
            [(1440, WordStarTabKind.Left), (2880, WordStarTabKind.Decimal), (3600, WordStarTabKind.Left)],
            second.TabStops.Select(t => (t.PositionTwips, t.Kind)));
    }

    [Fact]
    public void RunningLines_KeepThePageNumberMarkAndSplitOddAndEven()
    {
        using var folder = new TempFolder();
        var doc = ParseBytes(folder, Latin(
            ".HE Page #\r\n.H3 third of &\\&\r\n.FO ODD odd #\r\n.F1 EVEN even\r\nBody\r\n"), "PAPER.WS");

        // .H3 fills the third line, leaving the second empty, and "&\&" prints the file name. ODD
        // and EVEN route footers to their own lists and leave the all-pages list empty.
        Assert.Equal(["Page #", "", "third of PAPER.WS"], doc.HeaderLines);
        Assert.Equal("Page #\n\nthird of PAPER.WS", doc.HeaderText);
        Assert.Empty(doc.FooterLines);
        Assert.Equal(["odd #"], doc.OddFooterLines);
        Assert.Equal(["even"], doc.EvenFooterLines);
    }

    [Fact]
    public void Writers_KeepRunningLinesOnEvenPagesTableColumnsAndRunSizes()
    {
        using var folder = new TempFolder();
        var doc = ParseBytes(folder, Join(
            ".HE Joe's page #\r\n.H1 EVEN even side\r\n.UL on\r\n",
            "Plain ", Sequence(0x01, 5, 0, 0x90, 0x01), "Big", Sequence(0x01, 5, 0, 0, 0), " small\r\n",
            "| Name | Age | City |\r\n| Ann |  | Oslo |\r\n"));
        string docx = Path.Combine(folder.Path, "out.docx"), odt = Path.Combine(folder.Path, "out.odt");
        WordStarWriters.WriteDocx(doc, docx);
        WordStarWriters.WriteOdt(doc, odt);

        string html = WordStarWriters.ToHtml(doc);
        // '#' becomes a page-number span and the apostrophe is HTML-escaped.
        Assert.Contains("<p>Joe&#39;s page <span class=\"ws-page-number\"></span></p>", html);
        Assert.Contains("<tr><td>Ann</td><td></td><td>Oslo</td></tr>", html);
        string rtf = WordStarWriters.ToRtf(doc);
        Assert.DoesNotContain("\\ulw", rtf);
        Assert.Contains("Big\\cf0 \\fs24 \\f0  small", rtf);
        // The even-page header keeps the all-pages line in RTF, both DOCX parts and ODT's header-left.
        Assert.Matches(@"\{\\headerl.*Joe's page.*even side", rtf);
        Assert.All(["word/header1.xml", "word/header2.xml"], part => Assert.Contains("Joe's page", ZipEntry(docx, part)));
        // The "." in "Joe.s" matches the apostrophe however styles.xml writes it.
        Assert.Matches("<style:header-left>.*Joe.s page.*even side", ZipEntry(odt, "styles.xml"));
    }

    [Fact]
    public void PagesContentsIndexAndComments_FollowThePageCount()
    {
        using var folder = new TempFolder();
        // Comment lines and .IG produce nothing. "&#&" prints the current page, which .PA
        // advances. .TC text loses its dot leader and '#' and records the page. .TC2 entries land
        // in ExtraTablesOfContents[1]. .XE adds an index entry. .PE leaves an empty paragraph
        // flagged for endnotes.
        var doc = ParseBytes(folder, Latin(
            "..a comment\r\n.IG ignored\r\n.TC Chapter one .... #\r\nOn page &#&\r\n.PA\r\n.TC2 Figure #\r\n" +
            ".XE term\r\nOn page &#&\r\n.PE\r\n"));

        Assert.Equal(["On page 1", "On page 2", ""], doc.Paragraphs.Select(Text));
        Assert.True(doc.Paragraphs[1].PageBreakBefore);
        Assert.True(doc.Paragraphs[2].PrintEndnotesHere);
        Assert.Equal(new WordStarTocEntry { Text = "Chapter one", PageNumber = 1 }, doc.TableOfContents.Single());
        Assert.Empty(doc.ExtraTablesOfContents[0]);
        Assert.Equal(new WordStarTocEntry { Text = "Figure", PageNumber = 2 }, doc.ExtraTablesOfContents[1].Single());
        Assert.Equal(["term"], doc.IndexEntries);
    }

    [Fact]
    public void Sequences_AreReadByTypeAndUnknownOnesSkippedWhole()
    {
        using var folder = new TempFolder();
        // The footnote and the endnote are both numbered 1. The comment and the unknown 0x55
        // sequence add no text, the latter skipped as a whole by its length. The colour set before
        // "red" carries through the tabs. The 0x06 and 0x07 sequences give a tab character each
        // plus the stops checked below.
        var doc = ParseBytes(folder, Join(
            Header(6),
            "A", Sequence(0x02, Latin("foot")), "B", Sequence(0x03, Latin("\u0002end\u0002")), "C",
            Sequence(0x04, Latin("remark")), Sequence(0x55, Latin("HIDDEN")), Sequence(0x09, 4), "red",
            Sequence(0x06, 2, 0x08, 0x07), "R", Sequence(0x07, 0, 0x10, 0x0E), "L",
            Sequence(0x08, Latin("Entry\0")), Sequence(0x05, Latin("MISSING.PIX\0")), "\r\n"));

        var runs = doc.Paragraphs.Single().Runs;
        Assert.Equal(["A", "1", "B", "1", "C", "red\tR\tL", "[MISSING.PIX]"], runs.Select(r => r.Text));
        Assert.Equal((WordStarNoteKind.Footnote, 1), (runs[1].NoteKind!.Value, runs[1].NoteNumber));
        Assert.Equal(WordStarNoteKind.Endnote, runs[3].NoteKind);
        Assert.Equal("#AA0000", runs[5].ColorHex);
        Assert.True(runs[6].MissingGraphic);
        Assert.Equal("foot", doc.Footnotes.Single().Text);
        Assert.True(doc.Endnotes.Single().Runs.Single().Bold);
        Assert.Equal((WordStarNoteKind.Comment, "remark"), (doc.Comments.Single().Kind, doc.Comments.Single().Text));
        Assert.Equal(["Entry"], doc.IndexEntries);
        var tabs = doc.Paragraphs[0].TabStops;
        Assert.Equal((1440, WordStarTabKind.Right, (char?)null), (tabs[0].PositionTwips, tabs[0].Kind, tabs[0].Leader));
        Assert.Equal((2880, WordStarTabKind.Left, (char?)'.'), (tabs[1].PositionTwips, tabs[1].Kind, tabs[1].Leader));
        Assert.Equal("WordStar 6", doc.HeaderNote);
    }

    [Fact]
    public void ParagraphStyleSequence_AppliesTheRelease7StyleLibrary()
    {
        // The style sequence leads the body, and pointer is the offset where the library will
        // start: right after the header and body, as the header's +12 field expects.
        byte[] body = Join(Sequence(0x0A, 0, 0), "Title\r\n");
        uint pointer = (uint)(Header(7).Length + body.Length);
        var library = new byte[16 + 38 + 96];
        library[0] = 0x1A;
        library[1] = 100;
        library[4] = 1;
        BitConverter.GetBytes((ushort)96).CopyTo(library, 7);
        BitConverter.GetBytes(16u).CopyTo(library, 9);
        library[16] = 1; // one entry, no next block
        Latin("Heading\0").CopyTo(library, 21);
        BitConverter.GetBytes(54u).CopyTo(library, 21 + 29);
        // 54 equals the offset written at 21 + 29, so the "Heading" entry leads to the 96-byte
        // record that fills the rest of the array.
        int style = 54;
        BitConverter.GetBytes((short)240).CopyTo(library, style + 2); // 12 pt
        BitConverter.GetBytes((ushort)4).CopyTo(library, style + 4); // Arial
        BitConverter.GetBytes((short)WordStarMeasurements.HmiPerInch).CopyTo(library, style + 12); // left margin 1"
        library[style + 86] = unchecked((byte)-2); // centred
        library[style + 87] = 1;
        library[style + 91] = 1 << 6; // bold on
        library[style + 95] = 0xFF; // no colour

        using var folder = new TempFolder();
        // The asserts expect the record's centring, 1-inch left margin, bold, font and size to
        // reach the paragraph and its run.
        var doc = ParseBytes(folder, Join(Header(7, pointer), body, library));

        var paragraph = doc.Paragraphs.Single();
        Assert.Equal(("Heading", WordStarAlignment.Center, 1440), (paragraph.StyleName, paragraph.Alignment, paragraph.LeftIndentTwips));
        var run = paragraph.Runs.Single();
        Assert.Equal(("Title", true, "Arial", 12.0), (run.Text, run.Bold, run.FontFamily, run.FontSizePt!.Value));
        Assert.Equal("WordStar 7", doc.HeaderNote);
    }

    [Fact]
    public void DamagedInput_IsSkippedNotThrown()
    {
        byte[] header = Header(7, 0);
        // The header points at the end-of-text byte, where a style library would be cut short.
        byte[] truncatedLibrary = Join(Header(7, (uint)header.Length + 6), "ok end\u001Ad");
        // The damaged cases are: a sequence length past the end, an escape with no closing byte, a
        // header pointer far outside the file, a library cut short by 1Ah, an overflowing .LM, a
        // malformed .TB, and a .PL with no value ending in a bare CR.
        byte[][] damaged =
        [
            Join("ok ", new byte[] { 0x1D, 0xFF, 0xFF, 0x02, (byte)'x' }, " end"),
            Join("ok ", new byte[] { 0x1B, 0x82 }, " end"),
            Join(Header(7, uint.MaxValue), "ok end"),
            truncatedLibrary,
            Join("ok end\r\n.LM 99999999999\r\n.TB #,x\r\n.PL\r"),
        ];

        using var folder = new TempFolder();
        foreach (byte[] content in damaged)
            Assert.Contains("end", string.Concat(ParseBytes(folder, content).Paragraphs.Select(Text)));
    }
}
