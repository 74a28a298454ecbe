/*
 * Converts a WordStar document to one or more output files, parsing it once and rendering each
 * requested format from the same parsed model. ConvertAsync wraps ConvertManyAsync for a single
 * target. ConvertManyAsync adds a wall-clock timeout and maps failures to result objects, while
 * ConvertManyCoreAsync does the parsing, format checks and writing. Text formats are written
 * directly, DOCX and ODT go through the shared writers, and PDF is produced by printing the HTML
 * rendering through an injected renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WpdConverter.Core.Conversion.WordStar;

namespace WpdConverter.Core.Conversion
{
    /// <summary>
    /// Converts WordStar files. Native output: DOCX, PDF, RTF, ODT, HTML, Markdown, TXT.
    /// </summary>
    public static class WordStarFormatConverter
    {
        public static bool SniffIsWordStar(string path) => WordStarParser.SniffIsWordStar(path);

        public static bool IsWordStarExtension(string path) => WordStarParser.IsWordStarExtension(path);

        /// <summary>
        /// Auto is accepted here because ConvertManyCoreAsync rewrites it to Docx before writing.
        /// </summary>
        public static bool SupportsDirectOutput(OutputFormat format) =>
            format is OutputFormat.Txt
                or OutputFormat.Html
                or OutputFormat.Markdown
                or OutputFormat.Docx
                or OutputFormat.Rtf
                or OutputFormat.Odt
                or OutputFormat.Pdf
                or OutputFormat.Auto;

        public static bool TryGetPreviewText(string inputPath, int maxCharacters, out string text, out string? error)
        {
            text = "";
            error = null;
            try
            {
                WordStarDocument doc = WordStarParser.Parse(inputPath);
                text = WordStarWriters.ToText(doc);
                // Truncation happens after the whole file is parsed and rendered; a negative
                // maxCharacters makes the range throw, which the catch turns into a false return
                // with the exception message.
                if (text.Length > maxCharacters)
                {
                    text = text[..maxCharacters];
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Hard wall-clock limit per file.</summary>
        public static TimeSpan ConversionTimeout { get; set; } = TimeSpan.FromMinutes(5);

        public static async Task<WordStarConvertResult> ConvertAsync(
            string inputPath,
            string outputPath,
            OutputFormat format,
            IHtmlToPdfRenderer? pdfRenderer = null,
            CancellationToken cancellationToken = default)
        {
            WordStarMultiConvertResult multi = await ConvertManyAsync(
                    inputPath,
                    new[] { (format, outputPath) },
                    pdfRenderer,
                    cancellationToken,
                    null)
                .ConfigureAwait(false);

            // A failure without a message falls back to "Conversion failed.".
            return multi.Success
                ? WordStarConvertResult.Succeeded
                : WordStarConvertResult.Failed(multi.Error ?? "Conversion failed.");
        }

        /// <summary>
        /// Parses the WordStar file once and writes every native output format requested.
        /// </summary>
        public static async Task<WordStarMultiConvertResult> ConvertManyAsync(
            string inputPath,
            IReadOnlyList<(OutputFormat Format, string OutputPath)> outputs,
            IHtmlToPdfRenderer? pdfRenderer = null,
            CancellationToken cancellationToken = default,
            Action<int, int>? onNativeFormatWritten = null)
        {
            if (outputs is null || outputs.Count == 0)
            {
                return WordStarMultiConvertResult.Failed("No output formats were requested.");
            }

            // Links the caller's token with a timer so either can stop the work; ConversionTimeout
            // is read at call time, so changing it affects only later calls.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ConversionTimeout);
            var token = timeoutCts.Token;
            try
            {
                // WaitAsync stops waiting when the token fires even if the core is stuck in a call
                // that takes no token, such as the DOCX or ODT writers; the abandoned work is not
                // stopped by this and may still finish in the background.
                return await ConvertManyCoreAsync(inputPath, outputs, pdfRenderer, token, onNativeFormatWritten).WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter routes here only cancellations the caller did not request, i.e. the
                // timeout; minutes are truncated, so a 150-second limit reports 2.
                return WordStarMultiConvertResult.Failed($"Conversion timed out after {(int)ConversionTimeout.TotalMinutes} minutes.");
            }
            catch (OperationCanceledException)
            {
                // Caller-requested cancellation is rethrown rather than reported as a failed
                // result.
                throw;
            }
            catch (Exception ex)
            {
                return WordStarMultiConvertResult.Failed(ex.Message);
            }
        }

        private static async Task<WordStarMultiConvertResult> ConvertManyCoreAsync(
            string inputPath,
            IReadOnlyList<(OutputFormat Format, string OutputPath)> outputs,
            IHtmlToPdfRenderer? pdfRenderer,
            CancellationToken cancellationToken,
            Action<int, int>? onNativeFormatWritten)
        {
            // Yield hands the task back to ConvertManyAsync before the synchronous parse starts,
            // so WaitAsync is attached and the timeout applies from the start.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();

            WordStarDocument doc;
            try
            {
                doc = WordStarParser.Parse(inputPath);
            }
            catch (Exception ex)
            {
                // Parse errors become a result naming the file instead of an exception.
                return WordStarMultiConvertResult.Failed(
                    $"Could not parse WordStar file '{Path.GetFileName(inputPath)}': {ex.Message}");
            }

            var written = new List<(OutputFormat Format, string Path)>();
            // Auto becomes DOCX and EPUB targets are dropped without error, so they are neither
            // written nor counted in the progress total.
            var native = outputs
                .Select(o => (Format: o.Format == OutputFormat.Auto ? OutputFormat.Docx : o.Format, o.OutputPath))
                .Where(o => o.Format != OutputFormat.Epub)
                .ToList();

            // Every remaining format is checked before any file is written, so an unsupported
            // request writes nothing.
            foreach ((OutputFormat format, _) in native)
            {
                if (!SupportsDirectOutput(format))
                {
                    return WordStarMultiConvertResult.Failed(
                        $"{format.GetExtension().TrimStart('.').ToUpperInvariant()} output isn't available for WordStar files. Choose DOCX, PDF, RTF, ODT, HTML, Markdown, or TXT.");
                }
            }

            int completed = 0;
            foreach ((OutputFormat format, string outputPath) in native)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Creates the target folder when the path has one; a bare file name writes to the
                // current directory.
                string? dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                switch (format)
                {
                    case OutputFormat.Txt:
                        await File.WriteAllTextAsync(outputPath, WordStarWriters.ToText(doc), System.Text.Encoding.UTF8, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case OutputFormat.Html:
                        await File.WriteAllTextAsync(outputPath, WordStarWriters.ToHtml(doc, true), System.Text.Encoding.UTF8, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case OutputFormat.Markdown:
                        await File.WriteAllTextAsync(outputPath, WordStarWriters.ToMarkdown(doc), System.Text.Encoding.UTF8, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case OutputFormat.Rtf:
                        // With ASCII encoding, any character above 127 in the RTF string is
                        // written as '?'.
                        await File.WriteAllTextAsync(outputPath, WordStarWriters.ToRtf(doc), System.Text.Encoding.ASCII, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case OutputFormat.Docx:
                        // The DOCX and ODT writers take no token, so cancellation is checked only
                        // between outputs.
                        WordStarWriters.WriteDocx(doc, outputPath);
                        break;
                    case OutputFormat.Odt:
                        WordStarWriters.WriteOdt(doc, outputPath);
                        break;
                    case OutputFormat.Pdf:
                        // Failing here can leave earlier outputs on disk while the result reports
                        // none written.
                        if (pdfRenderer is null || !pdfRenderer.IsAvailable)
                        {
                            return WordStarMultiConvertResult.Failed(
                                "PDF output needs the WebView2 Runtime, which is not available on this PC.");
                        }

                        string html = WordStarWriters.ToHtml(doc, true);
                        // Page settings from the parsed document are passed to the renderer; a
                        // false return from it ends the whole conversion.
                        if (!await pdfRenderer.RenderAsync(html, outputPath, doc.Page.ToPdfPageSetup(), cancellationToken).ConfigureAwait(false))
                        {
                            return WordStarMultiConvertResult.Failed(
                                "WebView2 could not print this WordStar document to PDF.");
                        }

                        break;
                    default:
                        return WordStarMultiConvertResult.Failed($"Unsupported WordStar output: {format}");
                }

                written.Add((format, outputPath));
                completed++;
                // Reports (completed, total) after each file, e.g. (1, 3), (2, 3), (3, 3) for
                // three native targets.
                onNativeFormatWritten?.Invoke(completed, native.Count);
            }

            return WordStarMultiConvertResult.CreateSuccess(written);
        }
    }

    /// <summary>
    /// Result of a single-target conversion; the private constructor limits instances to Failed and
    /// the shared Succeeded instance.
    /// </summary>
    public sealed class WordStarConvertResult
    {
        public static WordStarConvertResult Failed(string error) => new(false, error);

        private WordStarConvertResult(bool success, string? error)
        {
            Success = success;
            Error = error;
        }

        public bool Success { get; }
        public string? Error { get; }

        public static WordStarConvertResult Succeeded { get; } = new(true, null);
    }

    /// <summary>
    /// Result of ConvertManyAsync; a failure always carries an empty Written list, even if some
    /// files were already written.
    /// </summary>
    public sealed class WordStarMultiConvertResult
    {
        public static WordStarMultiConvertResult Failed(string error) =>
            new(false, error, Array.Empty<(OutputFormat Format, string Path)>());

        public static WordStarMultiConvertResult CreateSuccess(
            IReadOnlyList<(OutputFormat Format, string Path)> written) =>
            new(true, null, written);

        private WordStarMultiConvertResult(bool success, string? error, IReadOnlyList<(OutputFormat Format, string Path)> written)
        {
            Success = success;
            Error = error;
            Written = written;
        }

        public bool Success { get; }
        public string? Error { get; }

        /// <summary>Native outputs successfully written (excludes failed attempts).</summary>
        public IReadOnlyList<(OutputFormat Format, string Path)> Written { get; }
    }
}
