using System.Text;

namespace WpdConverter.Core.Conversion.Sam;

/// <summary>Reads the Ami Pro style sheet (.sty) that a document names in its <c>[sty]</c> section.</summary>
internal static class SamStyParser
{
    /// <summary>
    /// The sheet found beside the document, or null when none is named, none is there, or it
    /// cannot be read (each but the first with a warning): a missing sheet must not stop the
    /// document itself from being read.
    /// </summary>
    public static SamStyleSheet? TryLoad(string documentPath, string? styFileName, Action<string>? warn)
    {
        if (string.IsNullOrWhiteSpace(styFileName))
        {
            return null;
        }

        // [sty] can hold the DOS path the sheet had when the document was saved, so only the name
        // is looked for.
        var name = styFileName[(styFileName.LastIndexOfAny(['\\', '/', ':']) + 1)..];
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(documentPath)) ?? ".";
            // DOS wrote names in capitals while the copy on disk may not be, so case is ignored.
            var path = Directory.EnumerateFiles(directory)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
            if (path is null)
            {
                warn?.Invoke($"style sheet '{name}' was not found beside the document");
                return null;
            }

            var text = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(path));
            var embedded = text.IndexOf("[Embedded]", StringComparison.Ordinal);
            if (embedded >= 0)
            {
                text = text[..embedded];
            }

            var edoc = text.IndexOf("[edoc]", StringComparison.Ordinal);
            var sheet = new SamStyleSheet(path, SamLayoutParser.Parse(text, warn));
            var header = edoc >= 0 ? text[..edoc] : text;
            foreach (var tag in SamLayoutParser.ReadSections(header).Where(s => s.Name == "tag" && s.Values.Count > 0))
            {
                sheet.Styles[tag.Values[0]] = new SamStyleDefinition(tag.Values[0], tag.Values.Skip(1).ToList());
            }

            if (edoc >= 0)
            {
                sheet.FallbackParagraphs.AddRange(
                    SamParagraphPostProcessor.Normalize(SamParser.ParseEdocParagraphs(text[(edoc + "[edoc]".Length)..], warn)));
            }

            return sheet;
        }
        catch (Exception ex)
        {
            warn?.Invoke($"style sheet '{name}' could not be read: {ex.Message}");
            return null;
        }
    }
}
