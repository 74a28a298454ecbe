/*
 * Finds the image file named by a WordStar image box and converts it to PNG bytes with its pixel
 * size. The stored name is cleaned and expanded into name variants. The variants are combined with
 * the document's folder and each parent folder, and the first candidate that exists on disk is
 * rasterized. Files with a .pix extension go to InsetPixDecoder; other files are opened through
 * System.Drawing and saved as PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace WpdConverter.Core.Conversion.WordStar;

/// <summary>Locates graphic payloads referenced by WordStar image boxes.</summary>
internal static class WordStarGraphicResolver
{
    /// <summary>
    /// Extensions tried with the stored name's stem, so "LOGO.PI" is also looked for as "LOGO.pcx",
    /// "LOGO.tif" and the rest.
    /// </summary>
    private static readonly string[] RasterExtensions =
    [
        ".pix", ".pcx", ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".gif"
    ];

    /// <summary>
    /// Returns false, with fileName null, when no candidate exists or the file can't be decoded. On
    /// success, fileName holds only the file name of the resolved path, without folders.
    /// </summary>
    public static bool TryLoad(string documentPath, string storedName, out byte[] png, out int width, out int height, out string? fileName)
    {
        png = Array.Empty<byte>();
        width = height = 0;
        fileName = null;
        var resolved = ResolvePath(documentPath, storedName);
        if (resolved is null) return false;
        if (!TryRasterize(resolved, out png, out width, out height)) return false;
        fileName = Path.GetFileName(resolved);
        return true;
    }

    public static string? ResolvePath(string documentPath, string storedName)
    {
        storedName = NormalizeStoredName(storedName);
        if (storedName.Length == 0) return null;

        // Candidates are produced lazily, so the search stops at the first existing file and later
        // folders are not probed.
        foreach (var candidate in EnumerateCandidates(documentPath, storedName))
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    internal static IEnumerable<string> EnumerateCandidates(string documentPath, string storedName)
    {
        storedName = NormalizeStoredName(storedName);
        var names = NameVariants(storedName).ToArray();

        foreach (var name in names)
        {
            // Rooted variants are tried as given, before any folder search. Names with invalid
            // path characters are skipped.
            if (Path.IsPathRooted(name) && name.IndexOfAny(Path.GetInvalidPathChars()) < 0)
                yield return name;
        }

        // With an empty or blank document path there is no starting folder, so only rooted names
        // are tried.
        var seedDir = string.IsNullOrWhiteSpace(documentPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(documentPath));

        // Walks from the document's folder up to the root; Path.GetDirectoryName returns null at
        // the root, which ends the loop. In each folder, every variant is tried directly and under
        // PIX, INSET, INSET\PIX and HIJAAK.
        for (var dir = seedDir; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            foreach (var name in names)
            {
                // Only the final part of each variant is used here, so a folder in the stored name
                // does not affect the folder walk.
                var file = Path.GetFileName(name);
                if (string.IsNullOrEmpty(file)) continue;
                yield return Path.Combine(dir, file);
                yield return Path.Combine(dir, "PIX", file);
                yield return Path.Combine(dir, "INSET", file);
                yield return Path.Combine(dir, "INSET", "PIX", file);
                yield return Path.Combine(dir, "HIJAAK", file);
            }
        }
    }

    internal static string NormalizeStoredName(string? storedName)
    {
        if (string.IsNullOrWhiteSpace(storedName)) return "";
        // For example, " PIX/LOGO.PI\0junk" becomes "PIX\LOGO.PI": text after the first NUL is cut
        // and '/' is turned into '\'.
        var s = storedName.Trim().Trim('\0');
        var nul = s.IndexOf('\0');
        if (nul >= 0) s = s[..nul];
        return s.Replace('/', '\\').Trim();
    }

    internal static IEnumerable<string> NameVariants(string storedName)
    {
        // The set ignores case, so "LOGO.PIX" and "LOGO.pix" count as one variant. Empty values
        // are never added.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string value)
        {
            if (value.Length > 0) seen.Add(value);
        }

        Add(storedName);
        var fileOnly = Path.GetFileName(storedName);
        Add(fileOnly);

        var stem = Path.GetFileNameWithoutExtension(fileOnly);
        var ext = Path.GetExtension(fileOnly);

        // A ".PI" name is also tried as ".PIX", both with its stored folder and as a bare file
        // name.
        if (ext.Equals(".pi", StringComparison.OrdinalIgnoreCase))
        {
            Add(Path.ChangeExtension(storedName, ".PIX"));
            Add(stem + ".PIX");
        }

        foreach (var e in RasterExtensions)
            Add(stem + e);

        return seen;
    }

    public static bool TryRasterize(string path, out byte[] png, out int width, out int height)
    {
        png = Array.Empty<byte>();
        width = height = 0;

        var ext = Path.GetExtension(path);
        if (ext.Equals(".pix", StringComparison.OrdinalIgnoreCase))
        {
            return InsetPixDecoder.TryDecodeFile(path, out png, out width, out height);
        }

        try
        {
            // Any load or save error, including an unsupported format, makes the method return
            // false instead of throwing.
            using var image = Image.FromFile(path);
            width = image.Width;
            height = image.Height;
            using var ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
            return png.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
