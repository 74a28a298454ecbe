using System;
using System.IO;

namespace WpdConverter.Core.Conversion.Wpd
{
    /// <summary>
    /// Lightweight content detection for WordPerfect files by header signature.
    /// </summary>
    internal static class WpdParser
    {
        // WordPerfect files begin with the 4-byte signature FF "WPC".
        private static readonly byte[] WpcMagic = { 0xFF, 0x57, 0x50, 0x43 };

        /// <summary>
        /// True when the file is not a companion-only input and begins with the WordPerfect signature.
        /// </summary>
        internal static bool SniffIsWpd(string path)
        {
            // The companion check comes first so that a sidecar file is never claimed as a
            // document.
            if (CompanionInputFiles.IsCompanionOnly(path))
            {
                return false; // sidecar roles never parse as WPD, even if magic happens to match
            }

            try
            {
                using var fs = File.OpenRead(path);
                // Files shorter than the signature cannot match it.
                if (fs.Length < WpcMagic.Length)
                {
                    return false;
                }

                Span<byte> header = stackalloc byte[WpcMagic.Length];
                int read = fs.Read(header);
                // The count is checked because one read may return fewer bytes than were asked
                // for.
                return read >= WpcMagic.Length && header.SequenceEqual(WpcMagic);
            }
            catch
            {
                // Any file that cannot be read is treated as not WordPerfect.
                return false;
            }
        }
    }
}
