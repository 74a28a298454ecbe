/*
 * Checks whether a path names an image by its extension, and finds a magick.exe for image preview
 * by probing candidate paths in a fixed order. The order is the app's ImageMagick x64 and x86
 * subfolders, then the base directory and up to seven ancestors, then each PATH entry.
 * FindMagickPath does this search once per instance and returns the cached result afterwards.
 */
using System.IO;
using PmdConverter.Preview.Abstractions;

namespace WordStarConverter.App.Preview;

/// <summary>
/// Finds a bundled ImageMagick <c>magick.exe</c> for shell image preview.
/// </summary>
public sealed class MagickImagePreviewBackend : IImagePreviewBackend
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, which keeps the leading dot, so
    /// "photo.JPG" matches ".jpg".
    /// </summary>
    private static readonly string[] ImageExtensions =
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif"
    };

    private string? _cachedMagickPath;
    /// <summary>
    /// Kept apart from the cached path so that a miss, stored as null, is remembered too and the
    /// disk search is not repeated on every call.
    /// </summary>
    private bool _resolved;

    public bool IsImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return false;

        foreach (var imageExt in ImageExtensions)
        {
            if (string.Equals(ext, imageExt, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public string? FindMagickPath()
    {
        if (_resolved)
            return _cachedMagickPath;

        _cachedMagickPath = ResolveMagickPath();
        _resolved = true;
        return _cachedMagickPath;
    }

    private static string? ResolveMagickPath()
    {
        foreach (var candidate in EnumerateMagickCandidates())
        {
            try
            {
                // A candidate that makes the check or GetFullPath throw is skipped, and the search
                // moves on to the next one.
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
            catch
            {
                // Ignore bad paths.
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateMagickCandidates()
    {
        var baseDir = AppContext.BaseDirectory;

        yield return Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe");
        yield return Path.Combine(baseDir, "ImageMagick", "x86", "magick.exe");

        DirectoryInfo? dir;
        try
        {
            dir = new DirectoryInfo(baseDir);
        }
        catch
        {
            dir = null;
        }

        // Starts at the base directory itself and walks up to seven parents, eight levels in all,
        // stopping early at the root where Parent is null. At each level the plain ImageMagick x64
        // folder is tried before the HEIC converter's portable copy.
        for (var i = 0; i < 8 && dir is not null; i++)
        {
            yield return Path.Combine(dir.FullName, "ImageMagick", "x64", "magick.exe");
            yield return Path.Combine(
                dir.FullName,
                "HEIC",
                "HEICConverter",
                "Assets",
                "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64",
                "magick.exe");

            dir = dir.Parent;
        }

        // PATH (e.g. developer-installed ImageMagick)
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(segment))
                continue;

            yield return Path.Combine(segment, "magick.exe");
        }
    }
}
