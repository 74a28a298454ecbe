/*
 * Checks how PDF output hands its work to an IHtmlToPdfRenderer. RecordingRenderer logs each
 * RenderAsync call and writes a small placeholder file. The tests compare the HTML and
 * PdfPageSetup it received with the HTML written alongside. They also confirm that an unavailable
 * or null renderer produces an error and no PDF.
 */
using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Tests;

public class PdfOutputTests
{
    /// <summary>Records what the core hands a PDF renderer, and writes a placeholder file.</summary>
    private sealed class RecordingRenderer(bool available) : IHtmlToPdfRenderer
    {
        public List<(string Html, string Path, PdfPageSetup Setup)> Calls { get; } = new();

        public bool IsAvailable => available;

        public Task<bool> RenderAsync(string html, string outputPath, PdfPageSetup pageSetup, CancellationToken cancellationToken = default)
        {
            Calls.Add((html, outputPath, pageSetup));
            File.WriteAllText(outputPath, "%PDF-");
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task PdfOutput_HandsTheRendererTheHtmlAndPageSetup()
    {
        using var folder = new TempFolder();
        // At 6 lines and 10 columns per inch, .PL 60 gives 10 in (14400 twips) and .MT 6 gives 1
        // in. Column 11 leaves 1 in on the left. Columns 11 to 75 span 6.5 in, which leaves 1 in
        // on the right of 8.5 in paper. The 02h pair around memo marks it bold.
        string input = folder.File("MEMO.WS", ".PL 60\r\n.MT 6\r\n.LM 11\r\n.RM 75\r\nA \u0002memo\u0002.\r\n");
        string pdf = Path.Combine(folder.Path, "out", "MEMO.pdf");
        string html = Path.Combine(folder.Path, "out", "MEMO.html");
        var renderer = new RecordingRenderer(available: true);

        // PDF and HTML are requested in one call, so the renderer's input can be compared with the
        // HTML file written in the same run.
        var result = await WordStarFormatConverter.ConvertManyAsync(input, [(OutputFormat.Pdf, pdf), (OutputFormat.Html, html)], renderer);

        Assert.True(result.Success, result.Error);
        var call = Assert.Single(renderer.Calls);
        Assert.Equal(pdf, call.Path);
        // Equality with the written HTML file shows that the PDF is rendered from exactly the HTML
        // that was saved.
        Assert.Equal(File.ReadAllText(html), call.Html);
        Assert.Contains("<strong>memo</strong>", call.Html);
        // 8.5" x 10" paper (60 lines), 1" margins left (column 11), right (65 columns) and top
        // (6 lines); the default 8 lines at the bottom.
        Assert.Equal(PdfPageSetup.FromTwips(12240, 14400, 1440, 1440, 1440, 1920), call.Setup);
    }

    [Fact]
    public async Task PdfOutput_WithoutAnAvailableRendererFailsAndWritesNoPdf()
    {
        using var folder = new TempFolder();
        string input = folder.File("MEMO.WS", "A memo.\r\n");
        string pdf = Path.Combine(folder.Path, "MEMO.pdf");
        var renderer = new RecordingRenderer(available: false);

        // An unavailable renderer and a null renderer must fail the same way.
        foreach (var candidate in new[] { renderer, null })
        {
            var result = await WordStarFormatConverter.ConvertAsync(input, pdf, OutputFormat.Pdf, candidate);
            Assert.False(result.Success);
            Assert.Equal("PDF output needs the WebView2 Runtime, which is not available on this PC.", result.Error);
        }

        // The check runs after both attempts, so neither may have reached RenderAsync or left a
        // PDF behind.
        Assert.Empty(renderer.Calls);
        Assert.False(File.Exists(pdf));
    }
}
