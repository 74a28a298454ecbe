// The core's example: tells what a file is, shows its preview text, and converts a WordStar file
// to each output named, the format taken from the output's extension.
using WordStarConverter.Stubs;
using WpdConverter.Core.Conversion;

var formats = new Dictionary<string, OutputFormat>(StringComparer.OrdinalIgnoreCase)
{
    [".txt"] = OutputFormat.Txt,
    [".html"] = OutputFormat.Html,
    [".md"] = OutputFormat.Markdown,
    [".rtf"] = OutputFormat.Rtf,
    [".docx"] = OutputFormat.Docx,
    [".odt"] = OutputFormat.Odt,
    [".pdf"] = OutputFormat.Pdf,
};
// Every output must map to a known format before any work starts, so one bad name stops the run
// before anything is written; exit code 2 marks a usage error, 1 an input that can't be handled.
if (args.Length == 0 || args.Skip(1).Any(output => !formats.ContainsKey(Path.GetExtension(output))))
{
    Console.Error.WriteLine("usage: WordStarConvert INPUT [OUTPUT.txt|.html|.md|.rtf|.docx|.odt|.pdf ...]");
    return 2;
}

string input = args[0];
string? exclusion = ScanExclusions.GetExclusionReason(input);
Console.WriteLine($"Scan: {exclusion ?? "included"}");
if (exclusion is not null)
    return 1;

// A match on either the content or the extension alone is enough, so a WordStar file with another
// extension still counts as WordStar.
bool wordStar = WordStarFormatConverter.SniffIsWordStar(input) || WordStarFormatConverter.IsWordStarExtension(input);
string kind;
bool previewed;
string preview;
string? error;
if (wordStar)
{
    kind = "WordStar document";
    previewed = WordStarFormatConverter.TryGetPreviewText(input, 2000, out preview, out error);
}
else if (SamnaWordConverter.SniffIsSamnaWord(input))
{
    kind = "Samna Word document";
    previewed = SamnaWordConverter.TryGetPreviewText(input, 2000, out preview, out error);
}
else
{
    // Ami Pro has no sniff here: a successful preview is what identifies it, so a failed preview
    // also yields the "not a ..." kind.
    previewed = SamConverter.TryGetPreviewText(input, 2000, out preview, out error);
    kind = previewed ? "Ami Pro document" : "not a WordStar, Ami Pro or Samna Word document";
}

Console.WriteLine($"Kind: {kind}");
Console.WriteLine(previewed ? preview : $"No preview: {error}");
// With no outputs named the run only reports, and the exit code follows whether a preview was
// made.
if (args.Length == 1)
    return previewed ? 0 : 1;
if (!wordStar)
{
    Console.Error.WriteLine("Only WordStar files are converted.");
    return 1;
}

var outputs = new List<(OutputFormat Format, string OutputPath)>();
foreach (string output in args.Skip(1))
{
    // Outputs that ConversionOutputFreshness finds current are skipped; if all of them are,
    // nothing converts and the run still exits 0.
    if (ConversionOutputFreshness.IsOutputUpToDate(input, output))
        Console.WriteLine($"{output}: {ConversionOutputFreshness.UpToDateSkipReason}");
    else
        outputs.Add((formats[Path.GetExtension(output)], output));
}
if (outputs.Count == 0)
    return 0;

var names = outputs.Select(o => o.Format.ToString().ToUpperInvariant()).ToList();
Console.WriteLine(ConversionLiveStatus.Starting(names.Count));
Console.WriteLine(ConversionLiveStatus.ForCurrentFormat(names, 0, ""));
var result = await WordStarFormatConverter.ConvertManyAsync(
    input,
    outputs,
    new ChromiumPdfRenderer(),
    onNativeFormatWritten: (done, total) =>
    {
        // After each finished format the next one's name is shown; with three formats, done = 1
        // prints names[1], and done = 3 prints nothing.
        if (done < total)
            Console.WriteLine(ConversionLiveStatus.ForCurrentFormat(names, done, ""));
    });

if (!result.Success)
{
    Console.WriteLine($"{ConversionLiveStatus.Failed()}: {result.Error}");
    return 1;
}

foreach (var (format, path) in result.Written)
    Console.WriteLine($"Wrote {format}: {path}");
Console.WriteLine(ConversionLiveStatus.Completed(1));
return 0;
