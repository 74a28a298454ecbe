/*
 * Decides whether a scanned path should be left out of conversion. It uses fixed tables of file
 * names, extensions and folder segments, plus two content sniffers for files that only look like
 * candidates. ShouldExcludeFile and GetExclusionReason share one ordered set of checks, so the
 * boolean and the reason text cannot disagree. ShouldExcludeDirectory applies just the
 * folder-segment test, so whole trees can be skipped before their files are listed. Matching is
 * case-insensitive throughout, and forward slashes are treated the same as backslashes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WpdConverter.Core.Conversion
{
    /// <summary>
    /// Identifies files that should never be treated as document conversion candidates
    /// (system metadata, thumbnails, unsupported binary bundles, domain-specific formats).
    /// </summary>
    public static class ScanExclusions
    {
        /// <summary>
        /// Compared against the bare file name only, so "THUMBS.DB" in any folder matches; each
        /// entry also needs an arm in ExcludedFileReason or it gets the generic reason.
        /// </summary>
        private static readonly HashSet<string> ExcludedFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Thumbs.db",
            "ehthumbs.db",
            "ehthumbs_vista.db",
            "desktop.ini",
            ".DS_Store",
            "Folder.jpg",
            "AlbumArtSmall.jpg",
        };

        /// <summary>
        /// Keys include the leading dot because Path.GetExtension returns it, e.g. ".EXE" for
        /// "SETUP.EXE", which the ignore-case comparer matches to ".exe".
        /// </summary>
        private static readonly HashSet<string> ExcludedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".wpm", // WordPerfect macro, not a document
            ".rmgb", // RealMedia bundle
            ".cl4", // Easy CD Creator layout
            ".opd", // Proprietary layout/OCR format
            ".com", // Executable
            ".exe", // Executable
            ".dll", // Library
            ".sys", // Driver
            ".drv", // Driver
            ".ovl", // Overlay executable
            ".ovr", // Overlay binary
        };

        /// <summary>
        /// Directory path segments that identify mobile backup or system folder trees (any depth, any case).
        /// </summary>
        private static readonly string[] ExcludedDirectorySegments =
        {
            "IOS Backup",
            "Dr.Fone",
            "Wondershare Dr.Fone",
            @"MobileSync\Backup",
            @"iTunes\Mobile Backups",
            @"Apple Computer\MobileSync",
            "$Recycle.Bin",
            "System Volume Information",
        };

        /// <summary>
        /// Returns true if the given directory path is under an excluded mobile-backup or system folder tree.
        /// </summary>
        public static bool ShouldExcludeDirectory(string directoryPath)
        {
            // Null or blank input is never excluded.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return false;
            }

            string normalized = NormalizePath(directoryPath);
            foreach (string segment in ExcludedDirectorySegments)
            {
                // A plain substring test on the normalized path, so a segment matches at any depth
                // and inside longer folder names; e.g. "C:/Users/x/Wondershare Dr.Fone/"
                // normalizes to "C:\Users\x\Wondershare Dr.Fone" and hits "Dr.Fone".
                if (normalized.Contains(NormalizePath(segment), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if the given file should be excluded from conversion.
        /// </summary>
        public static bool ShouldExcludeFile(string filePath)
        {
            return GetExclusionReason(filePath) is not null;
        }

        /// <summary>
        /// Returns the exclusion reason, or null when the file is not excluded.
        /// </summary>
        public static string? GetExclusionReason(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            string normalized = NormalizePath(filePath);
            // Name and extension come from the raw path; only the folder test uses the normalized
            // form.
            string? fileName = Path.GetFileName(filePath);

            if (!string.IsNullOrEmpty(fileName) && ExcludedFileNames.Contains(fileName))
            {
                return ExcludedFileReason(fileName);
            }

            string? extension = Path.GetExtension(filePath);
            if (!string.IsNullOrEmpty(extension) && ExcludedExtensions.Contains(extension))
            {
                return ExcludedExtensionReason(extension);
            }

            // Catches per-album art files whose names vary, which the fixed name table cannot
            // list, e.g. "AlbumArt_1_Large.jpg".
            if (!string.IsNullOrEmpty(fileName) &&
                fileName.StartsWith("AlbumArt_", StringComparison.OrdinalIgnoreCase) &&
                fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            {
                return "Excluded: Windows Media Player album-art cache";
            }

            // Same segment test as ShouldExcludeDirectory, applied to the whole file path so files
            // are caught even when the caller did not prune their folder.
            foreach (string segment in ExcludedDirectorySegments)
            {
                if (normalized.Contains(NormalizePath(segment), StringComparison.OrdinalIgnoreCase))
                {
                    return "Excluded: iOS/mobile backup or system folder";
                }
            }

            // The spreadsheet sniffer reads the file header, so it runs only after every name and
            // path test has had a chance to decide.
            if (SpreadsheetFormatSniffer.IsMislabeledSpreadsheetExtension(filePath))
            {
                return "Excluded: plain-text file with spreadsheet extension (not a real Excel/Lotus workbook)";
            }

            if (LotusFreelanceMetafileSniffer.IsLotusFreelanceMetafile(filePath))
            {
                return "Excluded: Lotus Freelance chart metafile (.cgm) is not a convertible drawing";
            }

            return null;
        }

        private static string ExcludedExtensionReason(string extension)
        {
            // Lower-casing lets the switch match whatever case the set accepted; the default arm
            // is reached only by an extension added to the set without its own arm here.
            return extension.ToLowerInvariant() switch
            {
                ".com" or ".exe" or ".dll" or ".ovl" or ".sys" or ".drv" or ".ovr" => "Excluded: program file is not a WordStar document",
                ".wpm" => "Excluded: WordPerfect macro (.wpm) is not a convertible document",
                ".rmgb" => "Excluded: unsupported RealMedia bundle (.rmgb)",
                ".cl4" => "Excluded: Easy CD Creator layout (.cl4) is not a document",
                ".opd" => "Excluded: proprietary layout/OCR format (.opd) is not supported",
                _ => "Excluded: unsupported file type",
            };
        }

        private static string ExcludedFileReason(string fileName)
        {
            return fileName.ToUpperInvariant() switch
            {
                "THUMBS.DB" or "EHTHUMBS.DB" or "EHTHUMBS_VISTA.DB" => "Excluded: Windows thumbnail cache",
                "DESKTOP.INI" => "Excluded: Windows folder customization file",
                ".DS_STORE" => "Excluded: macOS folder metadata",
                "ALBUMARTSMALL.JPG" or "FOLDER.JPG" => "Excluded: media library thumbnail",
                _ => "Excluded: system file",
            };
        }

        private static string NormalizePath(string path)
        {
            // Unifies separators and drops trailing backslashes so entries such as
            // "MobileSync\Backup" match paths written with '/'; a lone "\" becomes empty.
            return path.Replace('/', '\\').TrimEnd('\\');
        }
    }
}
