namespace WpdConverter.Core.Conversion.Sam;

/// <summary>Reads <c>[tbl]</c> sections: one row per value line, cells separated by tabs.</summary>
internal static class SamTableParser
{
    public static List<SamTable> ParseTables(string body, Action<string>? warn)
    {
        var tables = new List<SamTable>();
        foreach (var section in SamLayoutParser.ReadSections(body).Where(s => s.Name == "tbl"))
        {
            if (section.Values.Count == 0)
            {
                warn?.Invoke("skipped a [tbl] section with no rows");
                continue;
            }

            var table = new SamTable();
            foreach (var row in section.Values)
            {
                // Cells are parsed one by one, so an empty cell still counts and keeps the columns
                // aligned.
                table.Rows.Add(row.Split('\t')
                    .Select(cell => SamInlineParser.ParseParagraph(cell, warn) ?? new SamParagraph())
                    .ToList());
            }

            tables.Add(table);
        }

        return tables;
    }
}
