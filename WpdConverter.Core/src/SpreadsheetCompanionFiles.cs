/*
 * Copies Lotus 1-2-3 formatting sidecar files that sit beside a spreadsheet into a job's work
 * folder. They are renamed to the staged base name so they stay paired with the staged copy. The
 * source extension picks which sidecar extensions to probe, missing sidecars are skipped, and the
 * return value is how many were copied.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WpdConverter.Core.Conversion
{
    /// <summary>
    /// Stages optional sidecar formatting files beside a spreadsheet source (same job folder).
    /// </summary>
    public static class SpreadsheetCompanionFiles
    {
        /// <summary>
        /// Listed order is probe order; the ignore-case comparer lets ".WK1" find the ".wk1" row,
        /// and unlisted extensions stage nothing.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string[]> ExtensionToCompanions =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                [".wks"] = new[] { ".fmt", ".all" },
                [".wk1"] = new[] { ".fmt", ".all" },
                [".wk2"] = new[] { ".fmt", ".all" },
                [".wk3"] = new[] { ".fm3", ".all" },
                [".123"] = new[] { ".fm3", ".fmt", ".all" },
                [".wkb"] = new[] { ".fm3", ".fmt", ".all" },
                [".wku"] = new[] { ".fm3", ".fmt", ".all" },
                [".wb"] = new[] { ".fm3", ".fmt", ".all" },
                [".wb1"] = new[] { ".fm3", ".fmt", ".all" },
                [".wb2"] = new[] { ".fm3", ".fmt", ".all" },
                [".wb3"] = new[] { ".fm3", ".fmt", ".all" },
            };

        /// <summary>
        /// If <paramref name="sourcePath"/> has known Lotus companions beside it, copies them into
        /// <paramref name="workDir"/> using <paramref name="stagedBaseNameWithoutExtension"/> + ext.
        /// Returns the number of companion files written.
        /// </summary>
        public static int StageFormattingCompanions(
            string sourcePath,
            string stagedBaseNameWithoutExtension,
            string workDir,
            Action<string>? log = null)
        {
            // A blank argument, an unknown extension, or a path with no folder part or no base
            // name returns 0 without touching the disk.
            if (string.IsNullOrWhiteSpace(sourcePath) ||
                string.IsNullOrWhiteSpace(stagedBaseNameWithoutExtension) ||
                string.IsNullOrWhiteSpace(workDir))
            {
                return 0;
            }

            string? sourceExt = Path.GetExtension(sourcePath);
            if (string.IsNullOrEmpty(sourceExt) || !ExtensionToCompanions.TryGetValue(sourceExt, out string[]? companions))
            {
                return 0;
            }

            string? sourceDir = Path.GetDirectoryName(sourcePath);
            if (string.IsNullOrEmpty(sourceDir))
            {
                return 0;
            }

            string sourceNameOnly = Path.GetFileNameWithoutExtension(sourcePath);
            if (string.IsNullOrEmpty(sourceNameOnly))
            {
                return 0;
            }

            int copied = 0;
            foreach (string companionExt in companions)
            {
                // Example: source "D:\old\BUDGET.WK1" with staged base "job1" probes
                // "D:\old\BUDGET.fmt" then "D:\old\BUDGET.all", and a found ".fmt" is written as
                // "job1.fmt" in workDir.
                string companionSrc = Path.Combine(sourceDir, sourceNameOnly + companionExt);
                if (!File.Exists(companionSrc))
                {
                    continue;
                }

                string companionDest = Path.Combine(workDir, stagedBaseNameWithoutExtension + companionExt);
                CloudFileStaging.CopyIntoJob(companionSrc, companionDest, log, null);
                log?.Invoke($"Copied companion formatting file: {companionSrc} -> {companionDest}");
                // Counted only after CopyIntoJob returns, so an exception from it propagates and
                // no count is returned.
                copied++;
            }

            return copied;
        }
    }
}
