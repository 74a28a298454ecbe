/*
 * Claims a file as WordStar when its content sniffs as WordStar or its extension is a WordStar
 * one. It labels every path "WordStar document" and hands preview text to the WordStar converter.
 */
using PmdConverter.Preview.Abstractions;
using WpdConverter.Core.Conversion;

namespace WordStarConverter.App.Services;

/// <summary>
/// Exposes WordStar sniff/preview/format-label to the desktop shell.
/// </summary>
public sealed class WordStarDocumentTextProvider : IDocumentTextProvider
{
    public bool CanHandle(string path)
        => WordStarFormatConverter.SniffIsWordStar(path)
           || WordStarFormatConverter.IsWordStarExtension(path);

    public string GetFormatLabel(string path) => "WordStar document";

    public bool TryGetPreviewText(string path, int maxCharacters, out string text, out string error)
    {
        return WordStarFormatConverter.TryGetPreviewText(path, maxCharacters, out text, out error);
    }
}
