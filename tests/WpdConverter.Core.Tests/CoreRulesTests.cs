using System.Drawing;
using System.IO.Compression;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Conversion.WordStar;

namespace WpdConverter.Core.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ScanExclusions_GiveAReasonForEachExcludedKind()
    {
        using var folder = new TempFolder();
        var cases = new (string Path, string? Reason)[]
        {
            (folder.File("Thumbs.db", "x"), "thumbnail cache"),
            (folder.File("SETUP.EXE", "x"), "program file"),
            (folder.File("AlbumArt_{1234}_Large.jpg", "x"), "album-art"),
            (Path.Combine(folder.Path, "$Recycle.Bin", "LETTER.WS"), "mobile backup or system folder"),
            (folder.File("MONDAY0.XLS", "Field report, plain text"), "spreadsheet extension"),
            (folder.File("REAL.XLS", [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]), null),
            (folder.File("SALES.WK1", [0x00, 0x00, 0x02, 0x00, 0x06, 0x04]), null),
            (folder.File("CHART.CGM", [0x00, 0x2A, 0x05, (byte)'C']), "Lotus Freelance"),
            (folder.File("TEXT.CGM", "BEGMF 'clear text';"), null),
            (Path.Combine(folder.Path, "GONE.CGM"), null),
            (folder.File("LETTER.WS", "Dear sir"), null),
        };

        foreach (var (path, reason) in cases)
        {
            string? actual = ScanExclusions.GetExclusionReason(path);
            if (reason is null)
                Assert.Null(actual);
            else
                Assert.Contains(reason, actual);
            Assert.Equal(reason is not null, ScanExclusions.ShouldExcludeFile(path));
        }

        Assert.True(ScanExclusions.ShouldExcludeDirectory("/home/me/Apple Computer/MobileSync/Backup/"));
        Assert.False(ScanExclusions.ShouldExcludeDirectory("/home/me/Documents"));
        Assert.False(ScanExclusions.ShouldExcludeDirectory(" "));
    }

    [Fact]
    public void SpreadsheetCompanions_AreStagedIntoTheJobFolder()
    {
        using var folder = new TempFolder();
        string source = folder.File("BUDGET.WK1", "sheet");
        folder.File("BUDGET.fmt", "format");
        folder.File("BUDGET.all", "allways");
        folder.File("BUDGET.fm3", "not for .wk1");
        string job = Path.Combine(folder.Path, "job", "1");
        Directory.CreateDirectory(job);
        File.WriteAllText(Path.Combine(job, "staged.fmt"), "older copy");
        var log = new List<string>();

        int copied = SpreadsheetCompanionFiles.StageFormattingCompanions(source, "staged", job, log.Add);

        Assert.Equal(2, copied);
        Assert.Equal("format", File.ReadAllText(Path.Combine(job, "staged.fmt")));
        Assert.Equal("allways", File.ReadAllText(Path.Combine(job, "staged.all")));
        Assert.False(File.Exists(Path.Combine(job, "staged.fm3")));
        Assert.Contains(log, line => line.Contains("staged.all"));
        Assert.Equal(0, SpreadsheetCompanionFiles.StageFormattingCompanions(folder.File("NOTES.TXT", "x"), "staged", job));
        Assert.Equal(0, SpreadsheetCompanionFiles.StageFormattingCompanions(source, " ", job));
        Assert.True(CompanionInputFiles.IsCompanionOnly(Path.Combine(job, "staged.FMT")));
        Assert.True(CompanionInputFiles.IsCompanionOnly("LETTER.STY"));
        Assert.False(CompanionInputFiles.IsCompanionOnly(source));
    }

    [Fact]
    public void OutputFreshness_SkipsOnlyANonEmptyOutputNoOlderThanItsSource()
    {
        using var folder = new TempFolder();
        string source = folder.File("IN.WS", "text");
        string output = folder.File("OUT.DOCX", "doc");
        string empty = folder.File("EMPTY.DOCX", "");
        File.SetLastWriteTimeUtc(source, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(output, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.True(ConversionOutputFreshness.IsOutputUpToDate(source, output));
        Assert.False(ConversionOutputFreshness.IsOutputUpToDate(source, empty));
        Assert.False(ConversionOutputFreshness.IsOutputUpToDate(source, Path.Combine(folder.Path, "NONE.DOCX")));
        Assert.False(ConversionOutputFreshness.IsOutputUpToDate("", output));
        File.SetLastWriteTimeUtc(source, new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.False(ConversionOutputFreshness.IsOutputUpToDate(source, output));

        var unsized = new WpdFileInfo { FullPath = source, RelativePath = "IN.WS", FileName = "IN.WS", Directory = folder.Path };
        Assert.Equal(4, ConversionOutputFreshness.ResolveSourceBytes(unsized, source));
        Assert.Equal(99, ConversionOutputFreshness.ResolveSourceBytes(new WpdFileInfo { FullPath = source, RelativePath = "", FileName = "", Directory = "", FileSize = 99 }, source));
        Assert.Equal(0, ConversionOutputFreshness.ResolveSourceBytes(unsized, Path.Combine(folder.Path, "NONE.WS")));
    }

    [Fact]
    public void LiveStatus_WordsEachStageInPlainLanguage()
    {
        Assert.Equal("Starting conversion…", ConversionLiveStatus.Starting(0));
        Assert.Equal("Starting conversion (3 formats)…", ConversionLiveStatus.Starting(3));
        Assert.Equal("Converting PDF files now (3 of 3 formats)", ConversionLiveStatus.ForPass(" PDF ", 7, 3, ""));
        Assert.Equal("Converting output files now", ConversionLiveStatus.ForPass("", 1, 1, "working"));
        Assert.Equal("Extracting metadata…", ConversionLiveStatus.ForPass("DOCX", 1, 1, "metadata failed"));
        Assert.Equal("Preparing DOCX files now", ConversionLiveStatus.ForPass("DOCX", 1, 1, "Preparing"));
        Assert.Equal("Cancelling conversion…", ConversionLiveStatus.ForPass("DOCX", 1, 1, "cancel requested"));
        Assert.Equal("Packing converted archives now", ConversionLiveStatus.ForPass("DOCX", 1, 1, "zip"));
        Assert.Equal("Skipping files that cannot convert to DOCX", ConversionLiveStatus.ForPass("DOCX", 1, 1, "skipped"));
        Assert.Equal("Conversion failed", ConversionLiveStatus.ForPass("DOCX", 1, 1, "Error 5"));
        Assert.Equal("Converting RTF files now (2 of 2 formats)", ConversionLiveStatus.ForCurrentFormat(["PDF", "RTF"], 1, ""));
        Assert.Equal("Converting PDF files now (1 of 2 formats)", ConversionLiveStatus.ForCurrentFormat(["PDF", "RTF"], 5, ""));
        Assert.Equal("Converting TXT files now", ConversionLiveStatus.ForCurrentFormat(["TXT"], 0, ""));

        Assert.Equal(0, ConversionLiveStatus.CurrentFormatSegmentIndex(0, 10, 3));
        Assert.Equal(1, ConversionLiveStatus.CurrentFormatSegmentIndex(5, 10, 3));
        Assert.Equal(2, ConversionLiveStatus.CurrentFormatSegmentIndex(2, 3, 3));
        Assert.Equal(2, ConversionLiveStatus.CurrentFormatSegmentIndex(10, 10, 3));
        Assert.Equal(3, ConversionLiveStatus.CompletedFormatSegmentCount(12, 10, 3));
        Assert.Equal(100, ConversionLiveStatus.LifetimeOverlayForCompletedSegments(100, 0, 10, 3, 0));
        Assert.Equal(103, ConversionLiveStatus.LifetimeOverlayForCompletedSegments(100, 4, 10, 3, 8));
        Assert.Equal(102, ConversionLiveStatus.LifetimeOverlayForCompletedSegments(100, 7, 10, 3, 2));
        Assert.Equal(109, ConversionLiveStatus.LifetimeOverlayForCompletedSegments(100, 10, 10, 3, 9));
    }

    [Fact]
    public void XpsFiles_AreToldAndDeclined()
    {
        using var folder = new TempFolder();
        string xps = Path.Combine(folder.Path, "FORM.OXPS");
        using (var zip = ZipFile.Open(xps, ZipArchiveMode.Create))
        {
            zip.CreateEntry("[Content_Types].xml");
            zip.CreateEntry("Documents/1/FixedDocument.fdoc");
        }
        string plainZip = Path.Combine(folder.Path, "OTHER.XPS");
        using (var zip = ZipFile.Open(plainZip, ZipArchiveMode.Create))
            zip.CreateEntry("[Content_Types].xml");

        Assert.True(XpsDocumentConverter.HasXpsExtension(xps));
        Assert.True(XpsDocumentConverter.SniffIsXps(xps));
        Assert.False(XpsDocumentConverter.SniffIsXps(plainZip));
        Assert.False(XpsDocumentConverter.SniffIsXps(folder.File("NOTZIP.XPS", "text")));
        Assert.True(XpsDocumentConverter.SupportsDirectOutput(OutputFormat.Pdf));
        Assert.False(XpsDocumentConverter.SupportsDirectOutput(OutputFormat.Docx));
        Assert.False(XpsDocumentConverter.TryConvertToPdf(xps, Path.Combine(folder.Path, "out.pdf"), out string? error));
        Assert.Contains("does not convert XPS", error);
        Assert.False(File.Exists(Path.Combine(folder.Path, "out.pdf")));
    }

    [Fact]
    public void FileAndFolderModels_FormatSizesAndCountAtEveryDepth()
    {
        static WpdFileInfo File(long size, bool selected = true, string? archive = null) =>
            new() { FullPath = "f", RelativePath = "f", FileName = "f", Directory = "d", FileSize = size, IsSelected = selected, SourceArchivePath = archive };

        Assert.Equal("1.5 KB", File(1536).FileSizeFormatted);
        Assert.Equal("2 KB", File(2048).FileSizeFormatted);
        Assert.Equal("2048 GB", File(2048L << 30).FileSizeFormatted);
        Assert.True(File(1, archive: "a.zip").IsFromArchive);
        Assert.False(File(1).IsFromArchive);

        var leaf = new WpdFolderInfo { FullPath = "a/b", RelativePath = "b", FolderName = "b", Files = [File(1), File(1, selected: false)] };
        var root = new WpdFolderInfo { FullPath = "a", RelativePath = "", FolderName = "a", Files = [File(1)], SubFolders = [leaf] };
        Assert.Equal((3, 2), (root.TotalFileCount, root.SelectedFileCount));
    }

    [Fact]
    public void PixPalette_TakesItsScaleFromTheHeadersRedBitDepth()
    {
        // One plane, 6-bit colour depths, two dark entries and an 8 x 1 tile.
        var pix = Pix(1, 1, 6, [0, 5, 5, 5, 0, 10, 10, 10], [0b0101_0101]);

        Assert.True(InsetPixDecoder.TryDecode(pix, out byte[] png, out int width, out int height));
        using var image = new Bitmap(new MemoryStream(png));
        Assert.Equal((8, 1), (width, height));
        // 5 and 10 of 63 rather than of 15, which the entries alone would suggest.
        Assert.Equal(5 * 255 / 63, image.GetPixel(0, 0).R);
        Assert.Equal(10 * 255 / 63, image.GetPixel(1, 0).G);
    }

    [Fact]
    public void PixTiles_OnTheBottomEdgeKeepEachPlanesWholeData()
    {
        // An 8 x 1 image in one 8 x 2 tile with two planes: the second plane's data starts after
        // both rows of the first. Palette entry 2 is red; plane 0 is all clear, plane 1 all set.
        var pix = Pix(2, 2, 8, [0, 0, 0, 0, 0, 0, 0, 0, 0, 255, 0, 0, 0, 0, 0, 0], [0x00, 0x00, 0xFF, 0x00]);

        Assert.True(InsetPixDecoder.TryDecode(pix, out byte[] png, out _, out _));
        using var image = new Bitmap(new MemoryStream(png));
        Assert.Equal(255, image.GetPixel(7, 0).R);
    }

    /// <summary>
    /// An 8 x 1 PIX bitmap with four items: header (32 bytes), palette, tile table and one tile
    /// 8 pixels wide and <paramref name="tileRows"/> rows high. No intensity bits.
    /// </summary>
    private static byte[] Pix(int planes, int tileRows, byte colourBits, byte[] palette, byte[] tile)
    {
        int table = 68 + palette.Length, tileAt = table + 8;
        var pix = new byte[tileAt + tile.Length];
        void U16(int at, int value) { pix[at] = (byte)value; pix[at + 1] = (byte)(value >> 8); }
        void Item(int index, int id, int size, int offset)
        {
            U16(4 + index * 8, id);
            U16(6 + index * 8, size);
            BitConverter.GetBytes(offset).CopyTo(pix, 8 + index * 8);
        }
        U16(0, pix.Length);
        U16(2, 4);
        Item(0, 0, 32, 36);
        Item(1, 1, palette.Length, 68);
        Item(2, 2, 8, table);
        Item(3, 0x8000, tile.Length, tileAt);
        pix[36 + 1] = 1; // bitmap
        U16(36 + 18, 8);
        U16(36 + 20, 1);
        pix[36 + 22] = (byte)planes;
        pix[36 + 25] = pix[36 + 27] = pix[36 + 28] = colourBits; // blue, red, green
        palette.CopyTo(pix, 68);
        U16(table, tileRows);
        U16(table + 2, 8); // tile width in pixels
        U16(table + 4, 1);
        U16(table + 6, 1);
        tile.CopyTo(pix, tileAt);
        return pix;
    }
}
