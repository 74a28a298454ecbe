using System.Text;
using WpdConverter.Core.Conversion.Sam;

namespace WpdConverter.Core.Conversion;

/// <summary>Reads Ami Pro (.sam) documents, plain or SZDD-compressed.</summary>
public static class SamConverter
{
    static SamConverter()
    {
        // The reader decodes with code page 1252, which .NET serves only once this provider is
        // registered; it has to happen before the reader's static fields are first set.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The document's text, one line per paragraph, cut to <paramref name="maxCharacters"/>.
    /// Never throws: a file that cannot be read as Ami Pro gives false and the reason.
    /// </summary>
    public static bool TryGetPreviewText(string inputPath, int maxCharacters, out string text, out string? error)
    {
        text = "";
        error = null;
        try
        {
            SamDocument doc = SamParser.Parse(inputPath);
            text = string.Join(Environment.NewLine, doc.Paragraphs.Select(p => p.Text));
            if (text.Length > maxCharacters)
            {
                text = text[..Math.Max(0, maxCharacters)];
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
