using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace WpdConverter.Core.Conversion
{
    /// <summary>
    /// XPS (XML Paper Specification) is a Microsoft paginated format used for print-to-file output,
    /// contracts, and eForms. Physical extensions include .xps and .oxps (same ZIP/OPC layout).
    /// </summary>
    public static class XpsDocumentConverter
    {
        private static readonly string[] XpsExtensions = { ".xps", ".oxps" };

        public static bool HasXpsExtension(string path)
        {
            string? ext = Path.GetExtension(path);
            // The extension is compared ignoring case, so .XPS and .Oxps match.
            return !string.IsNullOrEmpty(ext) && XpsExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the file is an XPS package: OPC ZIP with Microsoft XPS XML parts.
        /// </summary>
        public static bool SniffIsXps(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                // An OPC package must contain [Content_Types].xml, so any ZIP without it is
                // rejected quickly.
                bool hasContentTypes = archive.Entries.Any(e =>
                    e.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase));
                if (!hasContentTypes)
                {
                    return false;
                }

                // Any of the named part patterns is taken as proof of XPS; a ZIP with content
                // types but none of them is rejected.
                return archive.Entries.Any(e =>
                    e.FullName.Contains("FixedDocument", StringComparison.OrdinalIgnoreCase) ||
                    e.FullName.EndsWith(".fdoc", StringComparison.OrdinalIgnoreCase) ||
                    e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // A file that is not a valid ZIP or cannot be opened is reported as not XPS.
                return false;
            }
        }

        /// <summary>
        /// PDF is the only output format reported for XPS input.
        /// </summary>
        public static bool SupportsDirectOutput(OutputFormat format) =>
            format is OutputFormat.Pdf;

        /// <summary>
        /// Not implemented: always reports that XPS documents are not converted.
        /// </summary>
        public static bool TryConvertToPdf(string inputPath, string outputPath, out string? error)
        {
            // This always fails and never touches either path.
            error = "WordStar Converter does not convert XPS documents.";
            return false;
        }
    }
}
