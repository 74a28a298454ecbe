namespace WpdConverter.Core.Conversion.Sam;

/// <summary>Tidies the runs of freshly read paragraphs.</summary>
internal static class SamParagraphPostProcessor
{
    /// <summary>
    /// Drops control characters other than tab (stray bytes left before a binary payload was cut
    /// off) and joins neighbouring runs with the same format, which toggles such as
    /// <c>&lt;+!&gt;&lt;-!&gt;</c> around nothing split apart.
    /// </summary>
    public static List<SamParagraph> Normalize(IEnumerable<SamParagraph> paragraphs)
    {
        var result = new List<SamParagraph>();
        foreach (var paragraph in paragraphs)
        {
            var normalized = new SamParagraph { StyleName = paragraph.StyleName };
            foreach (var run in paragraph.Runs)
            {
                var text = Clean(run.Text);
                if (text.Length == 0)
                {
                    continue;
                }

                if (normalized.Runs.Count > 0 && normalized.Runs[^1].Format == run.Format)
                {
                    normalized.Runs[^1] = run with { Text = normalized.Runs[^1].Text + text };
                }
                else
                {
                    normalized.Runs.Add(run with { Text = text });
                }
            }

            result.Add(normalized);
        }

        return result;
    }

    private static string Clean(string text) =>
        text.Any(c => char.IsControl(c) && c != '\t')
            ? string.Concat(text.Where(c => !char.IsControl(c) || c == '\t'))
            : text;
}
