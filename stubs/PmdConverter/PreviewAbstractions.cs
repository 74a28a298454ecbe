// Stand-in for the maker's preview contracts (PmdConverter.Preview.Abstractions): what the app's
// document text providers and image backend give the preview shell.
namespace PmdConverter.Preview.Abstractions;

/// <summary>Gives the preview shell the label and text of one kind of document.</summary>
public interface IDocumentTextProvider
{
    /// <summary>True when this provider claims the file.</summary>
    bool CanHandle(string path);

    /// <summary>The document kind shown above the preview.</summary>
    string GetFormatLabel(string path);

    /// <summary>Reads up to <paramref name="maxCharacters"/> of text; false with a message on failure.</summary>
    bool TryGetPreviewText(string path, int maxCharacters, out string text, out string error);
}

/// <summary>Tells image files and finds the ImageMagick that previews them.</summary>
public interface IImagePreviewBackend
{
    /// <summary>True for files the backend previews as images.</summary>
    bool IsImage(string path);

    /// <summary>Full path of magick.exe, or null when none is found.</summary>
    string? FindMagickPath();
}
