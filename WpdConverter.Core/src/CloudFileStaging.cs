namespace WpdConverter.Core.Conversion;

/// <summary>
/// Copies source files into a conversion job folder.
/// </summary>
public static class CloudFileStaging
{
    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/>, creating the job
    /// folder and replacing an older copy.
    /// </summary>
    public static void CopyIntoJob(
        string sourcePath,
        string destinationPath,
        Action<string>? log,
        CancellationToken? cancellationToken = null)
    {
        cancellationToken?.ThrowIfCancellationRequested();
        string? folder = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.Copy(sourcePath, destinationPath, overwrite: true);
        log?.Invoke($"Staged {sourcePath} -> {destinationPath}");
    }
}
