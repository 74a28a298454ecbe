using System;
using System.Collections.Generic;
using System.IO;

namespace WpdConverter.Core.Conversion
{
    /// <summary>
    /// Detects plain-text files that were saved with a spreadsheet extension (.xls, .xlsx, .123, etc.)
    /// without any binary workbook signature.
    /// </summary>
    internal static class SpreadsheetFormatSniffer
    {
        /// <summary>
        /// Extensions that must carry a binary or ZIP workbook signature; any file with one of
        /// these but a different header is taken to be mislabeled text.
        /// </summary>
        private static readonly HashSet<string> BinarySpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".xls",
            ".xlsx",
            ".xlsm",
            ".ods",
            ".123",
            ".wk1",
            ".wk2",
            ".wk3",
            ".wk4",
            ".wkb",
            ".wks",
            ".wku",
            ".wb",
            ".wb1",
            ".wb2",
            ".wb3",
            ".qpw",
            ".wq1",
            ".wq2",
        };

        private static readonly byte[] OleCompoundHeader = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>True when <paramref name="path"/> uses a known binary workbook extension.</summary>
        internal static bool HasBinarySpreadsheetExtension(string path)
        {
            string? ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext) && BinarySpreadsheetExtensions.Contains(ext);
        }

        /// <summary>True when the file begins with a known Excel/Lotus binary signature.</summary>
        internal static bool IsRecognisedSpreadsheetContent(string path)
        {
            try
            {
                // Eight bytes is enough for the longest signature checked, the OLE header.
                Span<byte> header = stackalloc byte[OleCompoundHeader.Length];
                using FileStream fs = File.OpenRead(path);
                // Files under 4 bytes cannot hold any signature checked here, so they count as
                // unrecognised.
                if (fs.Length < 4)
                {
                    return false;
                }

                // One read can return fewer bytes than asked, so each check below tests the actual
                // count.
                int read = fs.Read(header);
                if (read < 4)
                {
                    return false;
                }

                // ZIP (.xlsx, .xlsm, .ods)
                if (header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
                {
                    return true;
                }

                // OLE compound (.xls BIFF)
                if (read >= OleCompoundHeader.Length && header[..OleCompoundHeader.Length].SequenceEqual(OleCompoundHeader))
                {
                    return true;
                }

                // Lotus 1-2-3 worksheet: 00 00 02 00 or 00 00 1A 00
                if (read >= 4 && header[0] == 0x00 && header[1] == 0x00)
                {
                    // The two bytes are combined as a little-endian value, so bytes 02 00 give
                    // 0x0002.
                    ushort bofRecordLength = (ushort)(header[2] | (header[3] << 8));
                    if (bofRecordLength == 0x0002 || bofRecordLength == 0x001A)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // An unreadable file counts as unrecognised, and with a spreadsheet extension it
                // is then reported as mislabeled.
                return false;
            }

            return false;
        }

        /// <summary>
        /// True when the file has a spreadsheet extension but does not look like a real workbook —
        /// e.g. ASCII field reports named MONDAY0.XLS.
        /// </summary>
        internal static bool IsMislabeledSpreadsheetExtension(string path)
        {
            // A missing file is never called mislabeled, so the exclusion check does not reject
            // paths that do not exist.
            if (!File.Exists(path))
            {
                return false;
            }

            return HasBinarySpreadsheetExtension(path) && !IsRecognisedSpreadsheetContent(path);
        }
    }
}
