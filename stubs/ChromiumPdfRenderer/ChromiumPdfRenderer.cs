// Stand-in: takes the place of the desktop app's WebView2PdfRenderer, which needs Windows and the
// WebView2 Runtime. It prints the page with Debian's chromium in headless mode instead.
using System.Diagnostics;
using System.Text;
using WpdConverter.Core.Conversion;

namespace WordStarConverter.Stubs;

/// <summary>
/// An <see cref="IHtmlToPdfRenderer"/> that hands the page to a headless chromium.
/// </summary>
public sealed class ChromiumPdfRenderer : IHtmlToPdfRenderer
{
    private static readonly string[] ExecutableNames = ["chromium", "chromium-browser", "google-chrome"];

    private readonly string? _executable = FindExecutable();

    public bool IsAvailable => _executable is not null;

    /// <summary>
    /// The page carries its own @page rule with the size and margins of
    /// <paramref name="pageSetup"/>, and chromium prints by that rule, so the setup is not passed on.
    /// </summary>
    public async Task<bool> RenderAsync(string html, string outputPath, PdfPageSetup pageSetup, CancellationToken cancellationToken = default)
    {
        if (_executable is null)
            return false;

        string work = Directory.CreateTempSubdirectory("wordstar-pdf-").FullName;
        try
        {
            string page = Path.Combine(work, "page.html");
            await File.WriteAllTextAsync(page, html, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            string output = Path.GetFullPath(outputPath);
            // A PDF left from an earlier run must not pass for this one.
            File.Delete(output);

            var start = new ProcessStartInfo(_executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The last group keeps chromium off the network, which it would otherwise try at start.
            foreach (string argument in new[]
                     {
                         "--headless", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer",
                         "--user-data-dir=" + Path.Combine(work, "profile"), "--print-to-pdf=" + output,
                         "--disable-quic", "--no-first-run", "--disable-background-networking",
                         "--disable-component-update", "--disable-sync",
                         new Uri(page).AbsoluteUri,
                     })
            {
                start.ArgumentList.Add(argument);
            }

            using var process = Process.Start(start)!;
            // Both streams are drained so a chatty chromium cannot block on a full pipe.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            Task<string> stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            return process.ExitCode == 0 && File.Exists(output) && new FileInfo(output).Length > 0;
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { /* a locked profile file is left to the OS */ }
        }
    }

    private static string? FindExecutable()
    {
        string[] folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return folders
            .SelectMany(folder => ExecutableNames.Select(name => Path.Combine(folder, name)))
            .FirstOrDefault(File.Exists);
    }
}
