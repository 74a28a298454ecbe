using System.Text.RegularExpressions;

namespace WpdConverter.Core.Conversion.Sam;

/// <summary>
/// Reads the bracketed layout sections found among Ami Pro body paragraphs and in style sheets:
/// <c>[lay]</c> (page layout: its name, then its settings), <c>[hdr]</c> and <c>[ftr]</c> (header
/// and footer text, one paragraph per line), <c>[frm]</c> (a text frame, likewise) and
/// <c>[drw]</c> (a picture frame whose picture is in the embedded tail).
/// </summary>
internal static class SamLayoutParser
{
    // A literal '[' in Ami Pro text is written as "<[>", so a line that is only "[name]" (tabs
    // allowed before it, as in nested sections) is always a section header.
    private static readonly Regex SectionLineRegex = new(@"^\t*\[([A-Za-z]+)\]$", RegexOptions.Compiled);

    internal sealed record Section(string Name, List<string> Values);

    public static SamLayout Parse(string text, Action<string>? warn)
    {
        var layout = new SamLayout();
        foreach (var section in ReadSections(text))
        {
            switch (section.Name)
            {
                case "lay" when section.Values.Count > 0:
                    // The first layout wins, so a later one cannot replace the layout the text
                    // opens with.
                    layout.PageLayout ??= new SamPageLayout(section.Values[0], section.Values.Skip(1).ToList());
                    break;
                case "hdr":
                    layout.HeaderParagraphs.AddRange(ToParagraphs(section.Values, warn));
                    break;
                case "ftr":
                    layout.FooterParagraphs.AddRange(ToParagraphs(section.Values, warn));
                    break;
                case "frm":
                    var frame = new SamDocumentFrame();
                    frame.Paragraphs.AddRange(ToParagraphs(section.Values, warn));
                    layout.DocumentFrames.Add(frame);
                    break;
                case "drw":
                    layout.DrawingFrames.Add(new SamDrawingFrame());
                    break;
            }
        }

        return layout;
    }

    /// <summary>
    /// Every section with its value lines (leading tabs removed). A section ends at the next
    /// section line or at a blank line, which in the body ends the paragraph that holds it.
    /// </summary>
    internal static IEnumerable<Section> ReadSections(string text)
    {
        Section? current = null;
        foreach (var line in text.Split("\r\n"))
        {
            var match = SectionLineRegex.Match(line);
            if (match.Success || line.Length == 0)
            {
                if (current is not null)
                {
                    yield return current;
                }

                current = match.Success ? new Section(match.Groups[1].Value, []) : null;
            }
            else
            {
                current?.Values.Add(line.TrimStart('\t'));
            }
        }

        if (current is not null)
        {
            yield return current;
        }
    }

    /// <summary>Value lines hold inline-coded text, one paragraph each.</summary>
    internal static List<SamParagraph> ToParagraphs(IEnumerable<string> lines, Action<string>? warn) =>
        SamParagraphPostProcessor.Normalize(
            lines.Select(line => SamInlineParser.ParseParagraph(line, warn)).OfType<SamParagraph>());
}
