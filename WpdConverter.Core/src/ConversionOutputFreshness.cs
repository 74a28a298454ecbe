using System.IO;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Shared rule for skipping conversion when the target file is already current.
/// </summary>
public static class ConversionOutputFreshness
{
    public const string UpToDateSkipReason =
        "Already up to date — output is newer or same as source.";

    /// <summary>
    /// True when <paramref name="outputPath"/> exists, is non-empty, and was written
    /// at or after the source file's last modification time.
    /// </summary>
    public static bool IsOutputUpToDate(string sourcePath, string outputPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(outputPath))
            return false;

        try
        {
            if (!File.Exists(outputPath) || !File.Exists(sourcePath))
                return false;

            var output = new FileInfo(outputPath);
            // A zero-length output is treated as a failed earlier write and converted again.
            if (output.Length <= 0)
                return false;

            // Equal timestamps count as current, so coarse timestamp resolution can skip a source
            // edited within the same tick.
            return output.LastWriteTimeUtc >= new FileInfo(sourcePath).LastWriteTimeUtc;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves source size for skip-by-estimate when the file's FileSize is unset (0).
    /// </summary>
    public static long ResolveSourceBytes(WpdFileInfo file, string inputPath)
    {
        // A positive recorded size wins; the disk is read only when the size is unset.
        if (file.FileSize > 0)
            return file.FileSize;
        try
        {
            if (File.Exists(inputPath))
                return new FileInfo(inputPath).Length;
        }
        catch
        {
            // best effort
        }

        // Zero also means the size could not be read from disk.
        return 0;
    }
}
