/*
 * Describes one file found by a scan, either on disk or inside an archive, with a selection flag
 * and a readable size.
 */
namespace WpdConverter.Core.Conversion
{
    public class WpdFileInfo
    {
        public required string FullPath { get; init; }
        public required string RelativePath { get; init; }
        public required string FileName { get; init; }
        public required string Directory { get; init; }
        public long FileSize { get; init; }
        public string? SourceArchivePath { get; init; }
        public string? ArchiveInternalPath { get; init; }
        public bool IsSelected { get; set; } = true;
        public bool IsFromArchive => SourceArchivePath is not null;

        public string FileSizeFormatted => FormatFileSize(FileSize);

        /// <summary>
        /// Divides by 1024 until below 1024 or at GB, keeping one optional decimal: 1536 bytes
        /// gives "1.5 KB", and anything larger stays in GB.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            double size = bytes;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.#} {sizes[order]}";
        }
    }
}
