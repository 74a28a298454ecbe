/*
 * Turns a run of consecutive paragraphs drawn with '|' or box-drawing characters into a grid of
 * cells, then writes that grid as an HTML table. TryRead is called first at a paragraph index and
 * produces the rows. AppendHtml then takes those rows.
 */
using System.Net;
using System.Text;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>Detects simple tables drawn with | or box-drawing characters in DOS print dumps.</summary>
internal static class WordStarBoxTables
{
    public readonly record struct Cell(string Text, bool Header);
    public readonly record struct Row(IReadOnlyList<Cell> Cells);

    /// <summary>
    /// On success, count is the number of paragraphs the table covers, so the caller can skip past
    /// them. Count is also set to that run length when the run is found but rejected later for
    /// having too few rows. It stays 0 only when start is out of range or the start paragraph is
    /// not a box line.
    /// </summary>
    public static bool TryRead(
        IReadOnlyList<WordStarParagraph> paragraphs,
        int start,
        out int count,
        out IReadOnlyList<Row> rows)
    {
        count = 0;
        rows = Array.Empty<Row>();
        if (start < 0 || start >= paragraphs.Count) return false;
        if (!IsBoxLine(paragraphs[start])) return false;

        var end = start;
        while (end < paragraphs.Count && IsBoxLine(paragraphs[end])) end++;
        count = end - start;
        if (count < 2) return false;

        var parsed = new List<Row>(count);
        foreach (var para in paragraphs.Skip(start).Take(count))
        {
            var line = Concat(para);
            // Rule lines such as "├──┼──┤" give no cells and are dropped, but they still count
            // toward count.
            if (IsBorderOnly(line)) continue;
            var cells = SplitCells(line);
            // A line that splits into fewer than two cells is not a table row and is skipped.
            if (cells.Count >= 2) parsed.Add(new Row(cells));
        }

        if (parsed.Count < 2) return false;
        var maxCols = parsed.Max(r => r.Cells.Count);
        if (maxCols < 2) return false;

        var normalized = new List<Row>();
        for (var i = 0; i < parsed.Count; i++)
        {
            // Short rows are padded with empty cells up to the widest row. For example, rows of 3
            // and 2 cells both end up with 3. Every cell of the first row, including padding,
            // becomes a header.
            var cells = parsed[i].Cells.ToList();
            while (cells.Count < maxCols) cells.Add(new Cell("", i == 0));
            if (i == 0)
            {
                for (var c = 0; c < cells.Count; c++) cells[c] = cells[c] with { Header = true };
            }
            normalized.Add(new Row(cells));
        }

        rows = normalized;
        return true;
    }

    public static void AppendHtml(StringBuilder sb, IReadOnlyList<Row> rows)
    {
        sb.AppendLine("<table class=\"ws-box-table\">");
        for (var r = 0; r < rows.Count; r++)
        {
            sb.Append("<tr>");
            foreach (var cell in rows[r].Cells)
            {
                var tag = cell.Header ? "th" : "td";
                sb.Append('<').Append(tag).Append('>');
                // Cell text is HTML-encoded, so a cell holding "a<b" is written as "a&lt;b" and
                // does not add markup.
                sb.Append(WebUtility.HtmlEncode(cell.Text));
                sb.Append("</").Append(tag).Append('>');
            }
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
    }

    private static bool IsBoxLine(WordStarParagraph para)
    {
        var line = Concat(para);
        if (line.Length == 0) return false;
        var borderChars = 0;
        foreach (var ch in line)
        {
            // U+2500 to U+257F is the Unicode Box Drawing block. A line such as "| a | b |" has
            // three pipes and qualifies.
            if (ch == '|' || ch is >= '\u2500' and <= '\u257F') borderChars++;
        }
        return borderChars >= 2;
    }

    private static bool IsBorderOnly(string line)
    {
        foreach (var ch in line)
        {
            if (ch is '|' or ' ' or '\t') continue;
            if (ch is >= '\u2500' and <= '\u257F') continue;
            return false;
        }
        return true;
    }

    private static List<Cell> SplitCells(string line)
    {
        // Vertical and junction box characters all become '|', so "│ Name │ Qty │" ends up as "|
        // Name | Qty |". After the outer trim it splits into " Name " and " Qty ".
        var normalized = line
            .Replace('│', '|')
            .Replace('║', '|')
            .Replace('┤', '|')
            .Replace('├', '|')
            .Replace('┼', '|')
            .Replace('╪', '|')
            .Replace('╫', '|')
            .Replace('╬', '|');

        // Only the outer borders are trimmed, so a blank cell between two borders keeps its column.
        var parts = normalized.Trim().Trim('|').Split('|');
        var cells = new List<Cell>();
        foreach (var raw in parts)
        {
            var text = raw.Trim();
            // Segments made only of border characters, such as "──", are dropped. An empty segment
            // is kept as a blank cell.
            if (text.Length > 0 && IsBorderOnly(text)) continue;
            cells.Add(new Cell(text, false));
        }
        return cells;
    }

    private static string Concat(WordStarParagraph para)
    {
        var sb = new StringBuilder();
        // Runs are joined with no separator, so the formatting split between runs does not affect
        // cell boundaries.
        foreach (var run in para.Runs) sb.Append(run.Text);
        return sb.ToString();
    }
}
