/*
 * Builds small SAM documents from a header template plus body text and checks
 * SamConverter.TryGetPreviewText on them. The cases cover plain, SZDD-packed and style-sheet-only
 * documents, and files that are not SAM. The tests also exercise SamInlineParser with
 * SamParagraphPostProcessor, SamSzddDecompressor and SamnaWordConverter's sniffing directly. Each
 * test writes its files into its own temporary directory, which Dispose removes.
 */
using System.Text;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Conversion.Sam;

namespace WpdConverter.Core.Tests;

public sealed class SamPreviewTests : IDisposable
{
    /// <summary>
    /// A string.Format template: Sam() fills {0} with the [sty] path, and the body is appended
    /// after [edoc].
    /// </summary>
    private const string Header = "[ver]\r\n\t4\r\n[sty]\r\n\t{0}\r\n[charset]\r\n\t82\r\n[tag]\r\n\tBody Text\r\n\t2\r\n[edoc]\r\n";

    // Toggles, escapes, a font code, a lone ">" line with binary after it, then an [Embedded] tail.
    private const string Body =
        "@Body Text@Hello <+!>bold<-!> and <+\">it<-\">alic caf\u00e9\r\n\r\n" +
        "@Heading@Less <<than, <[>x], a@@b<:F12,Arial> and more<;>\r\n\r\n" +
        ">\r\n\u0001\u0002\u0003\u0000\u0000junk\r\n[Embedded]\r\n\u0089PNG\r\n\u001a\n\0\0\0\rIHDR";

    /// <summary>
    /// The escapes in the Heading line resolve as "&lt;&lt;" to "&lt;", "&lt;[&gt;" to "[", "@@" to
    /// "@" and "&lt;;&gt;" to "&gt;". The font code is dropped entirely. Everything after the lone
    /// "&gt;" line is omitted because binary follows it.
    /// </summary>
    private static readonly string Expected =
        "Hello bold and italic caf\u00e9" + Environment.NewLine + "Less <than, [x], a@b and more>";

    /// <summary>
    /// A fresh directory is made per test instance, and xUnit creates one instance per test, so
    /// Dispose cleans up each test's own files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sam-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Preview_ReadsAmiProText()
    {
        var path = Write("doc.sam", Sam(Body));

        Assert.True(SamConverter.TryGetPreviewText(path, 1000, out var text, out var error), error);
        Assert.Equal(Expected, text);
        // A limit of 5 cuts the same text to its first five characters.
        Assert.True(SamConverter.TryGetPreviewText(path, 5, out text, out _));
        Assert.Equal("Hello", text);
        // The [tag] style sections sit in the header, before [edoc].
        Assert.Equal(["Body Text"], SamParser.Parse(path).Styles);
    }

    [Fact]
    public void Preview_UnpacksSzddCompressedDocument()
    {
        // The document is converted to Latin-1 bytes first and then packed, so the unpacked bytes
        // match what Write would have stored directly.
        var path = Write("doc.sa_", Szdd(Latin1(Sam(Body))));

        Assert.True(SamConverter.TryGetPreviewText(path, 1000, out var text, out var error), error);
        Assert.Equal(Expected, text);
    }

    [Theory]
    [InlineData("", "Dear Sir,")]
    [InlineData("@Body Text@Own text\r\n\r\n", "Own text")]
    public void Preview_TakesStyleSheetTextOnlyWhenBodyIsEmpty(string body, string expected)
    {
        // The DOS path and the capitals in [sty] must still find the lower-case sheet beside it.
        Write("letter.sty", "[ver]\r\n\t4\r\n[tag]\r\n\tBody Text\r\n[edoc]\r\n@Body Text@Dear <+!>Sir<-!>,\r\n\r\n");
        // An empty body makes the preview fall back to the sheet's text, with its bold toggles
        // stripped. A body with its own paragraph is used instead, and the sheet is ignored.
        var path = Write("doc.sam", Sam(body, @"C:\AMIPRO\STYLES\LETTER.STY"));

        Assert.True(SamConverter.TryGetPreviewText(path, 1000, out var text, out var error), error);
        Assert.Equal(expected, text);
    }

    [Fact]
    public void Preview_RefusesNonAmiProFile()
    {
        // The file lacks the bracketed header sections, so it is refused with an error rather than
        // previewed as plain text.
        var path = Write("plain.sam", "just text");

        Assert.False(SamConverter.TryGetPreviewText(path, 1000, out _, out var error));
        Assert.Contains("Ami Pro", error);
    }

    [Fact]
    public void SamnaWord_IsToldAndPreviewed()
    {
        var samna = Write("samna.doc", "\u001aS\0\0\u0003\0\0\u0010\u0002A\0\0First line\r\nSecond \u0002bold\u0002 word\u001a");
        var other = Write("doc.sam", Sam(Body));

        Assert.True(SamnaWordConverter.SniffIsSamnaWord(samna));
        Assert.True(SamnaWordConverter.TryGetPreviewText(samna, 1000, out var text, out var error), error);
        Assert.Equal("First line" + Environment.NewLine + "Second bold word", text);
        // A SAM file must not sniff as the other format, and a missing path must give false rather
        // than an exception.
        Assert.False(SamnaWordConverter.SniffIsSamnaWord(other));
        Assert.False(SamnaWordConverter.SniffIsSamnaWord(Path.Combine(_dir, "missing.doc")));
        Assert.False(SamnaWordConverter.TryGetPreviewText(other, 1000, out _, out error));
        Assert.NotNull(error);
    }

    [Theory]
    [InlineData("<+!>b<-!>n<+\">i<+#>iu<-\"><-#>n", "b|n|i|iu|n", "Bold|None|Italic|Italic, Underline|None")]
    [InlineData("<+)>d<-)><+$>w<-$><+&>s<-&><+'>b<-'><+%>x<-%>", "d|w|s|b|x",
        "DoubleUnderline|WordUnderline|Superscript|Subscript|Strikethrough")]
    [InlineData("a<<b<;>c<[>d@@e", "a<b>c[d@e", "None")]
    [InlineData("a<:f12,<+!>frame<-!>>b<:F3,Arial>c", "abc", "None")]
    [InlineData("a<+!>b<+Z>c", "a|bc", "None|Bold")]
    public void InlineParser_AppliesTogglesAndEscapes(string raw, string runs, string formats)
    {
        // Normalize merges neighbouring runs of equal format. That is why "a<+!>b<+Z>c" yields "a"
        // and "bc": the unknown Z toggle adds no format and leaves bold on.
        var paragraph = SamParagraphPostProcessor.Normalize([SamInlineParser.ParseParagraph(raw, null)!])[0];

        Assert.Equal(runs, string.Join("|", paragraph.Runs.Select(r => r.Text)));
        Assert.Equal(formats, string.Join("|", paragraph.Runs.Select(r => r.Format)));
    }

    [Theory]
    [InlineData("@Heading@Title", "Heading", "Title")]
    [InlineData("@@mail", null, "@mail")]
    [InlineData("", null, "")]
    public void InlineParser_ReadsLeadingStyleName(string raw, string? style, string text)
    {
        // "@@" at the start is an escaped "@", not an empty style name, and an empty line gives a
        // null style with empty text.
        var paragraph = SamInlineParser.ParseParagraph(raw, null)!;

        Assert.Equal(style, paragraph.StyleName);
        Assert.Equal(text, paragraph.Text);
    }

    [Fact]
    public void InlineParser_LeavesLayoutSectionsToTheirReaders() =>
        Assert.Null(SamInlineParser.ParseParagraph("[frm]\tFrame text", null));

    [Fact]
    public void Szdd_FollowsBackReferencesIntoTheWindow()
    {
        // 'a', 'b', then a 5-byte match at 4080 that overlaps its own output, then 3 bytes from the
        // untouched part of the window, which starts as spaces.
        byte[] data = [.. SzddHeader(10), 0x03, (byte)'a', (byte)'b', 0xF0, 0xF2, 0x00, 0x00];

        Assert.True(SamSzddDecompressor.TryDecompress(data, out var output));
        Assert.Equal("abababa   ", Encoding.ASCII.GetString(output));
    }

    [Theory]
    [InlineData(new byte[] { 0xFF, (byte)'a' })] // ends before the stated 10 bytes
    [InlineData(new byte[] { 0x00, 0xF0 })] // back-reference cut in half
    public void Szdd_RefusesTruncatedData(byte[] stream) =>
        Assert.False(SamSzddDecompressor.TryDecompress([.. SzddHeader(10), .. stream], out _));

    [Theory]
    [InlineData("\u0001\u0002\u0003\u0004\u0005\u0006 binary tail", "One")]
    [InlineData("\u0089PNG\r\n\u001a\n IHDR and some bytes", "One")]
    [InlineData("\r\n@Body Text@Two", "One|>|Two")]
    public void LoneGreaterThanLine_EndsTextOnlyBeforeBinary(string after, string expected)
    {
        // Binary bytes or a PNG signature after a lone ">" line end the text. When an ordinary
        // paragraph follows, the ">" is kept as text.
        var path = Write("doc.sam", Sam("@Body Text@One\r\n\r\n>\r\n" + after));

        Assert.True(SamConverter.TryGetPreviewText(path, 1000, out var text, out var error), error);
        Assert.Equal(expected.Replace("|", Environment.NewLine), text);
    }

    private static string Sam(string body, string sty = "") => string.Format(Header, sty) + body;

    /// <summary>
    /// Latin-1 maps each character below 256 to one byte, so the control characters and é are
    /// written byte for byte.
    /// </summary>
    private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);

    private string Write(string name, string content) => Write(name, Latin1(content));

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Ten fixed signature bytes are followed by the unpacked length as four bytes in the machine's
    /// byte order.
    /// </summary>
    private static byte[] SzddHeader(int length) =>
        [0x53, 0x5A, 0x44, 0x44, 0x88, 0xF0, 0x27, 0x33, (byte)'A', (byte)'M', .. BitConverter.GetBytes(length)];

    // Literal-only packing: a flag byte of all ones before every 8 bytes is valid SZDD.
    private static byte[] Szdd(byte[] data) =>
        [.. SzddHeader(data.Length), .. data.Chunk(8).SelectMany(chunk => chunk.Prepend((byte)0xFF))];
}
