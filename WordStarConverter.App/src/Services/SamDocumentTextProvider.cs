using PmdConverter.Preview.Abstractions;
using WpdConverter.Core.Conversion;

namespace WordStarConverter.App.Services;

/// <summary>
/// SAM document text provider. It claims no files through CanHandle; preview text
/// comes from the Samna Word reader when the file sniffs as Samna Word.
/// </summary>
public sealed class SamDocumentTextProvider : IDocumentTextProvider
{
    /// <summary>
    /// Always false, so this provider never claims a file; it only supplies labels and preview text
    /// once another path has picked it.
    /// </summary>
    public bool CanHandle(string path) => false;

    public string GetFormatLabel(string path)
        => SamnaWordConverter.SniffIsSamnaWord(path)
            ? "Samna Word document"
            : "WordStar document";

    public bool TryGetPreviewText(string path, int maxCharacters, out string text, out string error)
    {
        // Samna Word is sniffed first; any file that does not sniff as Samna Word falls through to
        // the SAM reader.
        if (SamnaWordConverter.SniffIsSamnaWord(path))
            return SamnaWordConverter.TryGetPreviewText(path, maxCharacters, out text, out error);

        return SamConverter.TryGetPreviewText(path, maxCharacters, out text, out error);
    }
}
